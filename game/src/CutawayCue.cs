namespace TorsaTec.Game;

/// <summary>
/// One beat through a <see cref="CutawayScene"/>. <see cref="At"/> is when the beat lands. <see cref="Sfx"/>
/// is the one-shot it plays, or null for a beat without a sample. <see cref="Gain"/> is how loud it plays.
/// Cues are a struct list the scene owns, not parsed text, so a typo is a compile error rather than silence.
/// </summary>
public readonly record struct CutawayCue(float At, string? Sfx, float Gain)
{
    /// <summary>A one-shot landing at <paramref name="at"/>, at full gain unless told.</summary>
    public static CutawayCue Sound(float at, string sfx, float gain = 1f) => new(at, sfx, gain);

    /// <summary>A beat with no sample (<see cref="Sfx"/> is null) landing at <paramref name="at"/>; with no
    /// time given it lands as the close opens.</summary>
    public static CutawayCue Cry(float at = CutawayScene.CloseFrom, float gain = 1f) => new(at, null, gain);
}
