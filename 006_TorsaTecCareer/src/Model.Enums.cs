/*
 * Defines the career model's shared vocabulary: enums, an ICareerWords text-lookup contract, gate
 * string constants, and small immutable records that describe finds and item counts. None of these
 * types holds mutable state or logic beyond what records generate.
 */
using System;
using System.Collections.Generic;

namespace TorsaTec.Career;

/// <summary>
/// No member has an explicit value, so members number from zero and an unset AbilityUse reads as
/// Nothing.
/// </summary>
public enum AbilityUse
{
    Nothing,
    Family,
    Reaction,
    Both
}

/// <summary>Actions that move a turn.</summary>
public enum ActionKind
{
    Train,
    Rest,
    Picnic,
    Race,
    Center
}

public enum Stat
{
    Speed,
    Stamina,
    Power,
    Guts,
    Focus
}

public enum BagWhen
{
    Now,
    Evolution,
    Held,
    Race,
    Catch,
    Later
}

public enum ChemistryMark
{
    Fair,
    Good,
    Great
}

public enum EffectWay
{
    Own,
    Stamina,
    Rivals,
    Weather,
    AllRace,
    LateRace,
    Feet
}

public enum FitKind
{
    AnyStyle,
    YourStyle,
    OtherStyle,
    AnyCourse,
    Feature,
    NoFeature,
    FeatureElsewhere,
    Distance,
    OtherDistance,
    Weather,
    OtherWeather,
    Handed,
    OtherHanded,
    Venue,
    OtherVenue,
    NoRule
}

public enum FitMark
{
    /// <summary>
    /// Good is zero, so default(FitMark) is Good rather than Any or Never.
    /// </summary>
    Good,
    Any,
    Maybe,
    Never
}

public enum GreenOff
{
    None,
    Later,
    Mentor,
    OwnLine
}

public enum GuideSwitch
{
    Moves,
    Catching,
    Shop,
    Coaches,
    Eggs,
    Lures,
    Items,
    Tips,
    StayActive,
    Rival,
    Hints,
    Setup,
    Off
}

public enum HookKind
{
    Rematch,
    Wild,
    Rainbow,
    Race,
    RivalNext,
    Rumor
}

public interface ICareerWords
{
    string Find(string key);
    string Find(string key, long n);
    string Ordinal(long n);
    /// <summary>
    /// The @ lets the contextual keyword or serve as the parameter name, so callers can pass it as
    /// or: true.
    /// </summary>
    string List(IReadOnlyList<string> items, bool @or);
    string Name(string kind, string key, string english);
    string Content(string key, string english);
}

public enum PaddockMark
{
    None,
    Outsider,
    Third,
    Second,
    Favourite
}

public enum RegularGrowth
{
    Tougher,
    Faster,
    Tricks
}

public enum SparkColor
{
    Blue,
    Pink,
    Green,
    White
}

public enum SparkKind
{
    Stat,
    Aptitude,
    Signature,
    Skill,
    Race
}

public enum SpeakerKind
{
    Racer,
    Partner,
    Stranger
}

public enum GoalOutcome
{
    /// <summary>
    /// None is zero, so a fresh GoalOutcome reads as neither Cleared nor Missed.
    /// </summary>
    None,
    Cleared,
    Missed
}

public enum TargetMetric
{
    Clear,
    Median,
    Lift
}

public enum TmBlock
{
    None,
    CantLearn,
    Knows,
    NoMoves
}

public enum CoachLessonKind
{
    Stat,
    Aptitude,
    Skill,
    Win,
    Signature
}

/// <summary>
/// Teaches and Fits sit outside the positional parameters, so they stay null and false unless set
/// in an object initializer. They still count in the record's value equality.
/// </summary>
public sealed record ChaseFind(
    string Item,
    string Name,
    string Kind,
    int Energy,
    int Mood,
    int Friendship,
    bool AfterCatch,
    string Evolves,
    string EvolvesName,
    string Text)
{
    public string Teaches { get; init; }

    public bool Fits { get; init; }
}

public static class StoryGates
{
    public const string Always = "always";
    public const string Success = "success";
    public const string Choice = "choice";
}

public enum TurnPart
{
    Action,
    Race,
    Chase,
    Visit,
    Recruit,
    Hatch,
    Conditions,
    Learned,
    Evolution,
    Hint
}

public enum BagPocket
{
    Evolution,
    Tms,
    Held,
    Balls
}

public sealed record WildFind(int Turn, string Facility, string Item, bool AfterCatch);

/// <summary>
/// Held is optional and defaults to false, so four-argument constructions describe items that are
/// not held.
/// </summary>
public sealed record ItemCount(string Key, string Name, string Kind, int Count, bool Held = false);
