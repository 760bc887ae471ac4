namespace TorsaTec.Art.Dressing;

/// <summary>
///   How the distance beyond wall and horizon is drawn: a near ridge, <see cref="Hills"/>, and a taller,
///   jagged far range, <see cref="Range"/>.
/// </summary>
/// <param name="Hills"> How high the near ridge stands off its base, game units. </param>
/// <param name="Range"> How high the far ridge stands off its own base. </param>
/// <param name="Jagged"> The far ridge's sawtooth amplitude as a fraction of <see cref="Range"/>. </param>
/// <param name="Snow"> An optional snow value; <c>null</c> leaves it unset. </param>
/// <param name="Hamlets"> Density of build envelopes along the distant band. </param>
public sealed record FarRelief
{
    public float Hills { init; get; } = 10f;
    /// <summary>
    /// The default keeps the far range taller than the 10-unit near ridge, as the summary
    /// describes.
    /// </summary>
    public float Range { init; get; } = 45f;
    /// <summary>
    /// The default gives a far-ridge sawtooth of 0.2 × 45 = 9 game units; changing Range alone
    /// rescales it.
    /// </summary>
    public float Jagged { init; get; } = 0.2f;
    public float? Snow { init; get; }
    public float Hamlets { init; get; } = 1.5f;
}
