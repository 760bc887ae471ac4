using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage
{
    /// <summary>The lens a framing takes when it names none, in degrees (as <see cref="Lens"/> starts).</summary>
    private const float Fov = 36f;

    /// <summary>
    /// One far-to-near horizon band: how tall it stands, then its shape and its look as the sky
    /// shader reads them (m_shape, m_look), and its colour (m_col).
    /// </summary>
    private readonly record struct Range(float Tall, float Wide, float Jag, float Rise,
        float Lit, float Haze, float Grain, float Green, Color Colour)
    {
        public Vector4 Shape => new(Tall, Wide, Jag, Rise);
        public Vector4 Look => new(Lit, Haze, Grain, Green);
    }
}
