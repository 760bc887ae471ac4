namespace TorsaTec.Game;

/// <summary>
/// One beat through a <see cref="CutawayScene"/>. <see cref="At"/> is when the beat lands. <see cref="Sfx"/>
/// is the one-shot it plays, or null for a beat without a sample. <see cref="Gain"/> is how loud it plays.
/// Cues are a struct list the scene owns, not parsed text, so a typo is a compile error rather than silence.
/// </summary>
public readonly record struct CutawayCue(float At, string? Sfx, float Gain)
{
    /// <summary>A one-shot landing at <paramref name="at"/>.</summary>
    public static CutawayCue Sound(float at, string sfx, float gain) => new(at, sfx, gain);

    /// <summary>A beat with no sample (<see cref="Sfx"/> is null) landing at <paramref name="at"/>.</summary>
    public static CutawayCue Cry(float at, float gain) => new(at, null, gain);
}
