/*
 * Declares the enums shared across the simulation, most of them plain lists numbered from 0 in
 * declaration order, two backed by byte and one a bit-flag set. Wherever a value is stored, sent
 * or cast as an integer, inserting a member anywhere but the end, or reordering members, shifts
 * the numbers of everything after it.
 */
namespace TorsaTec.Sim;

public enum AbilityFamily { Flavor, WeatherRider, WeatherSetter, Momentum, Comeback, Fade, Aura, HazardImmunity, Durability, Items, Rhythm }
public enum DistanceClass { Sprint, Mile, Medium, Long }
/// <summary>
/// S is 0 and G is 7, so sorting grades by number puts S first.
/// </summary>
public enum Grade { S, A, B, C, D, E, F, G }
/// <summary>
/// None is 0, so an unset Hazard field means no hazard, and Terrain and Weather (Clear) follow the
/// same rule.
/// </summary>
public enum Hazard { None, Sand, Ice, Mud, TallGrass, Embers, ToxicMarsh }
public enum ItemEffect { None, Scarf, LifeOrb, Leftovers, BlackSludge, Sitrus, Salac, QuickClaw, FocusSash, Lum, MentalHerb, AirBalloon, Boots, Goggles, WeaknessPolicy, WideLens, BrightPowder, KingsRock, ExpertBelt, ShellBell, TypeBoost, WeatherRock, PowerHerb, MuscleBand, WiseGlasses, ClearAmulet }
public enum LineArgKind { Racer, Racers, Move, Item, Ability, Signature, Skill, Terrain, Nature, Weather, Hazard, Obstacle, Number, Ordinal, Label, Text, TerrainLay, TerrainZone }
public enum MomentKind { Signature, Move, Item, Skill, FiredUp, Stumble, Hit, Bump }
/// <summary>
/// Numbered from Awful (0) to Great (4), so numeric comparison follows the listed order.
/// </summary>
public enum Mood { Awful, Bad, Normal, Good, Great }
public enum MoveFamily { Flavor, Dash, Finisher, Boost, Recover, Drain, Slow, Status, Guard, Weather, Tailwind, Traverse, HazardLay, Comeback, Terrain, Strike, Trick }
/// <summary>
/// NoEffect is 0 and is therefore the value an unset MoveOutcome holds.
/// </summary>
public enum MoveOutcome { NoEffect, Missed, Blocked }
public enum ObstacleKind { Tree, Boulder, Rock, Whirlpool }
public enum RaceEventKind {
    LeadChange, Fork, Stumble, Focus, Exhausted, Ability, WeatherChange, Finish, Move, FiredUp, Item, Corner, Duel, Obstacle, Signature, Plan, Terrain, Skill, Racecraft, Reading, Defending, Temperament, Box, Charge }
public enum RacePlan { None, HugRail, SaveForSpurt, StalkRival, GoWide, PushPace }
public enum RacerAction : byte {
    Gate, Run, Swim, Fly, Climb, Wade, Eat, Stumble, Burst, Exhausted, Finished }
/// <summary>
/// Like RacerAction this is byte-backed, but its order differs from StatusCondition (Poison is 1
/// here, Paralysis is 1 there), so converting between the two by number does not map like names to
/// like names.
/// </summary>
public enum RacerStatus : byte {
    None, Poison, Burn, Paralysis, Sleep, Drowsy, Confused, Frozen }
public enum ReactionEffect { SpeedUp, RivalsSlow, RivalStatus, RivalStamina, DisableMove, Absorb, Cure, Immune, BoostMoves, NeverMiss, BypassGuard, ShortStumble, StatusSpeed, BerryEarly, WeatherSpeed, Dodge, Accuracy, Resist, Heal, SegmentSpeed, Harvest, IgnoreAbilities }
public enum ReactionTrigger { Always, Gate, Contact, HitByMove, HitByType, HitSuper, Intimidated, Overtaken, Overtaking, Stumble, InWeather, Tick }
public enum RouteType { Ground, Air, Phase }
public enum RunningStyle { FrontRunner, PaceChaser, LateSurger, EndCloser }
public enum SegmentKind { Run, Swim, Fly, Climb, Hazard, Berry, Focus, Final }
public enum SignatureField { Speed, Drain, Heal, Slow, Flier, StackSpeed, SpentFade, ThrowBack, BeforeSpeed, BeforeDrain, AuraBump, WeatherSpeed, SapNow, SapBurn, RivalSpurtCap, ClauseSpeed, ClauseDrain, ClauseAccel, ClauseWade, ClauseBend, ClauseClimb, ClauseFloor, BumpedSlow, BumpedPush, BumpsSlow, BumpsPush, LanesShift, LanesGap, LanesBox, LanesLook, SpurtCap, ClauseRivalSpurtCap, DraftedSlow, DraftedDrain, ClauseSapNow, ClauseSapBurn, DuelCost, ReactGap, ReactSpurt, StumbleEvery, ChaseKeep, GrabTaste, HoldSeconds, JumpMetres, ReachMetres, GrabSeek }
/// <summary>
/// Each kind is its own bit from 1 to 128, and Moments is 255, all eight bits, so masking with it
/// matches any single kind.
/// </summary>
[System.Flags] public enum SignatureKinds { None = 0, Charge = 1, Stack = 2, Release = 4, Blink = 8, Area = 16, Throw = 32, Spent = 64, Item = 128, Moments = 255 }
public enum SignatureScale { Up, Down, LowIsGood, HighIsGood, Floor, Rarer }
public enum StatTone { Plain, Good, Bad }
public enum StatusCondition { None, Paralysis, Burn, Poison, Sleep, Confusion, Freeze }
public enum Terrain { None, Electric, Grassy, Psychic, Misty }
public enum Weather { Clear, Rain, Sun, Sandstorm, Snow }
