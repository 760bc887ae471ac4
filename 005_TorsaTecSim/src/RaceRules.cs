/*
 * Holds one immutable set of race-simulation switches and three shared presets built from it. The
 * switches are 39 booleans and one SignatureKinds value. Because RaceRules is a positional record,
 * equality compares every switch by value. Callers get variants through `with` expressions, which
 * copy a preset instead of changing it. Each preset is a static readonly instance that callers
 * share.
 */
using System.Text.Json;

namespace TorsaTec.Sim
{
    /// <summary>
    /// Pacing / style toggles for the simulation. TypeDuels and
    /// WeatherShifts default to on and every other flag defaults to off,
    /// so <c>new RaceRules()</c> equals <see cref="Default"/>.
    /// SignatureKinds picks the rival color (SignatureKinds.None by default).
    /// Depth and Playtest are the fuller presets; Playtest leaves
    /// ItemAbilities, Pressure and ObstacleRegrowth off, and both leave
    /// FieldRelative and Savvy off.
    /// </summary>
    public sealed record RaceRules(bool TypeDuels = true,
        bool WeatherShifts = true,
        bool Moves = false,
        bool LatePacing = false,
        bool SkillTriggers = false,
        bool HeldItems = false,
        bool ReactiveAbilities = false,
        bool Corners = false,
        bool Struggles = false,
        bool FieldObstacles = false,
        bool Signatures = false,
        bool RacePlans = false,
        bool Terrains = false,
        bool ItemAbilities = false,
        bool Pressure = false,
        bool CornerSkills = false,
        bool FieldMoves = false,
        bool ObstacleRegrowth = false,
        bool ItemClause = false,
        bool AbilityMoments = false,
        bool Skills = false,
        bool Racecraft = false,
        bool RaceReading = false,
        bool FieldRelative = false,
        bool Defending = false,
        bool PlanSwitching = false,
        bool Savvy = false,
        bool Temperament = false,
        bool BoxEscape = false,
        SignatureKinds SignatureKinds = SignatureKinds.None,
        bool EvenStats = false,
        bool AptitudeGrid = false,
        bool AbilitySplits = false,
        bool BumpEffects = false,
        bool StyleHold = false,
        bool OffStyleCost = false,
        bool Hairpins = false,
        bool BankedBends = false,
        bool DownhillBends = false,
        bool SBendLine = false)
        {
            /// <summary>
            /// No arguments are passed, so every parameter takes its declared default. Record
            /// equality is by value, so any rules built with no overrides compare equal to this
            /// instance, not only this reference.
            /// </summary>
            public static readonly RaceRules Default = new();
            /// <summary>
            /// Every argument is named and set explicitly, so this preset does not depend on the
            /// defaults above. A parameter added to the record later keeps its default here unless
            /// it is also added to this list. Besides the two switches left off, this preset
            /// selects SignatureKinds.Moments.
            /// </summary>
            public static readonly RaceRules Depth = new(
                TypeDuels: true, WeatherShifts: true, Moves: true,
                LatePacing: true, SkillTriggers: true, HeldItems: true,
                ReactiveAbilities: true, Corners: true, Struggles: true,
                FieldObstacles: true, Signatures: true, RacePlans: true,
                Terrains: true, ItemAbilities: true, Pressure: true,
                CornerSkills: true, FieldMoves: true, ObstacleRegrowth: true,
                ItemClause: true, AbilityMoments: true, Skills: true,
                Racecraft: true, RaceReading: true, FieldRelative: false,
                Defending: true, PlanSwitching: true, Savvy: false,
                Temperament: true, BoxEscape: true,
                SignatureKinds: SignatureKinds.Moments,
                EvenStats: true, AptitudeGrid: true, AbilitySplits: true,
                BumpEffects: true, StyleHold: true, OffStyleCost: true,
                Hairpins: true, BankedBends: true, DownhillBends: true,
                SBendLine: true);
            /// <summary>
            /// Playtest matches Depth argument for argument except that ItemAbilities, Pressure and
            /// ObstacleRegrowth are false. So `Depth with { ItemAbilities = false, Pressure =
            /// false, ObstacleRegrowth = false }` compares equal to Playtest under record equality.
            /// Any change to one preset's list has to be copied to the other to keep that
            /// relationship.
            /// </summary>
            public static readonly RaceRules Playtest = new(
                TypeDuels: true, WeatherShifts: true, Moves: true,
                LatePacing: true, SkillTriggers: true, HeldItems: true,
                ReactiveAbilities: true, Corners: true, Struggles: true,
                FieldObstacles: true, Signatures: true, RacePlans: true,
                Terrains: true, ItemAbilities: false, Pressure: false,
                CornerSkills: true, FieldMoves: true, ObstacleRegrowth: false,
                ItemClause: true, AbilityMoments: true, Skills: true,
                Racecraft: true, RaceReading: true, FieldRelative: false,
                Defending: true, PlanSwitching: true, Savvy: false,
                Temperament: true, BoxEscape: true,
                SignatureKinds: SignatureKinds.Moments,
                EvenStats: true, AptitudeGrid: true, AbilitySplits: true,
                BumpEffects: true, StyleHold: true, OffStyleCost: true,
                Hairpins: true, BankedBends: true, DownhillBends: true,
                SBendLine: true);
        }
}
