using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// One hour's (or one weather's) sky and light: the sky shader's three bands, the cloud colours and
/// cover, the sun or moon disc, the stars, the sun's light and pitch, the ambient light, and the tint
/// the 2D layers take. Two looks blend with <see cref="Toward"/>.
/// </summary>
public sealed record SkyLook(Color Zenith, Color High, Color Horizon,
    Color CloudLit, Color CloudBody, Color CloudDark, Color Sun,
    float Cover, float Stars, float Moon, float SunSize,
    Color Light, float LightEnergy, float SunPitch,
    Color Ambient, float AmbientEnergy, Color Tint)
{
    /// <summary>This look moved toward <paramref name="to"/> by <paramref name="w"/>, 0..1.</summary>
    public SkyLook Toward(SkyLook to, float w)
    {
        w = Mathf.Clamp(w, 0f, 1f);
        if (w <= 0f) return this;
        return new(Zenith.Lerp(to.Zenith, w), High.Lerp(to.High, w), Horizon.Lerp(to.Horizon, w),
            CloudLit.Lerp(to.CloudLit, w), CloudBody.Lerp(to.CloudBody, w), CloudDark.Lerp(to.CloudDark, w), Sun.Lerp(to.Sun, w),
            Mathf.Lerp(Cover, to.Cover, w), Mathf.Lerp(Stars, to.Stars, w), Mathf.Lerp(Moon, to.Moon, w), Mathf.Lerp(SunSize, to.SunSize, w),
            Light.Lerp(to.Light, w), Mathf.Lerp(LightEnergy, to.LightEnergy, w), Mathf.Lerp(SunPitch, to.SunPitch, w),
            Ambient.Lerp(to.Ambient, w), Mathf.Lerp(AmbientEnergy, to.AmbientEnergy, w), Tint.Lerp(to.Tint, w));
    }
}
