/*
 * Holds one material's settings as an immutable record; unset properties keep the defaults written
 * here.
 */
namespace TorsaTec.Art.Materials;

/// <summary>
/// Generated equality compares the array properties by reference, so two materials with separate
/// but identical Ramp arrays are not equal.
/// </summary>
public sealed record ArtMaterial {
    public string Shader { get; init; } = "palette";
    /// <summary>
    /// Required, so an initializer omitting it fails to compile; only the reference is init-only,
    /// so the array's elements stay writable.
    /// </summary>
    public required string[] Ramp { get; init; }
    public string[]? Ramp1 { get; init; }
    public string? Tex { get; init; }
    public string? Tex1 { get; init; }
    public bool Mips { get; init; }
    public float TexTone { get; init; } = 1.0f;
    public float AlphaCut { get; init; } = 0.5f;
    public float BandGain { get; init; } = 2.40f;
    public float ShadeFloor { get; init; } = 0.30f;
    public float Dither { get; init; } = 0.6f;
    public float Wind { get; init; }
    public float Rim { get; init; }
    public float LightRef { get; init; } = 0.55f;
    public float MatNoise { get; init; }
    public float Tex1Scale { get; init; } = 1.0f;
    public float LampGain { get; init; } = 3.0f;
    public bool Foliage { get; init; }
    public bool Billboard { get; init; }
    public bool SteadyCards { get; init; }
    public bool Pools { get; init; }
    public string? Foam { get; init; }
    public bool Shadow { get; init; } = true;
    public float Fall { get; init; }
    public float FallHeight { get; init; } = 6.0f;
    public float Sway { get; init; } = 0.4f;
    public float Spin { get; init; } = 2.0f;
    public bool Unlit { get; init; }
    public float Drift { get; init; }
    public float DriftSpan { get; init; } = 16.0f;
    /// <summary>
    /// Defaults to -1, while every other numeric default here is zero or positive.
    /// </summary>
    public int Weather { get; init; } = -1;
    public float Opacity { get; init; } = 1.0f;
}
