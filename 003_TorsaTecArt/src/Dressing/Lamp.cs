using System.Numerics;

namespace TorsaTec.Art.Dressing;

/// <summary>
///   A pool of light placed in the scene.
/// </summary>
/// <param name="At"> Where the lamp's pool is centred. </param>
/// <param name="Colour"> A tint hex. </param>
/// <param name="Reach"> Radius of that pool, in game units. </param>
/// <param name="Flicker"> How much the pool pulses; zero holds it still. </param>
public readonly record struct Lamp(Vector3 At, string Colour, float Reach, float Flicker = 0f);
