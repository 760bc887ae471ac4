/*
 * Declares the enums that sort skins: look kinds, surfaces, field value types and flags.
 */
using System.Runtime.CompilerServices;
using TorsaTec.Career;

namespace TorsaTec.Design.Skins;

public enum LookKind { Normal, Shiny, RareShiny, Special, Shared }
public enum SkinSurface { Race, Portrait, Emotion, Battle, Topos, Head, Face, Palette }

public enum SkinFieldType
{
    /// <summary>
    /// Number, Colour and Ramp each pair with an Optional form placed right after.
    /// </summary>
    Number, OptionalNumber, Colour, OptionalColour, Ramp, OptionalRamp,
    Steps, Ramps, Levels, Cuts, Bool, Parts, Bands, Recipe, Span, Hue, Amount, Theme,
    SmoothSteps, Duration, Toggle, PartOverrides, HueBands, Nested
}

public enum SkinFlagKind { Unpainted, PartsMerge, ColourBlind, OutlineFades, Flat, Unchanged, Stranded, Warning, Note }
