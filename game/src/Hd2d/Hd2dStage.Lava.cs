using System;
using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage
{
    /// <summary>
    /// Lava beside the track: a bubble swells and bursts near the camera every 0.8 s or so, spitting
    /// glowing blobs that arc up, cool through the lava colours and fall back.
    /// </summary>
    private void Lava(Stretch s, double t, float camX, Func<double, bool> passed)
    {
        int beat = (int)Math.Floor(t / 0.8);
        for (int cycle = beat - 2; cycle <= beat; cycle++)
        {
            int seed = cycle * 7 + s.Seg;
            double at = cycle * 0.8 + H(seed, 1) * 0.4f;
            // Each burst lands between 8 behind and 16 ahead of the camera, inside the stretch.
            float x = Mathf.Clamp(camX - 8f + 24f * H(seed, 2), s.X0 + 2f, s.X1 - 2f);
            if (passed(at))
                SetPieceCues.Call("lava", 0.5f * Mathf.Clamp(1.3f - Math.Abs(x - camX) / 24f, 0f, 1f));

            float age = (float)(t - at);
            if (age < -0.3f || age > 1.4f)
                continue;
            float z = Hd2dTerrain.TrackNearZ + 2f + 2f * H(seed, 3);
            float ground = _terrain.HeightAt(x, z);
            if (age < 0f)
            {
                // The bubble swells for 0.3 s before it bursts.
                float swell = 1f + age / 0.3f;
                _paint.Disc(Bent(x, ground + 0.2f * swell, z), 0.25f + 0.5f * swell, LavaGlow, LavaDark, false, 8);
                continue;
            }
            for (int i = 0; i < 10; i++)
            {
                float up = 5f + 4f * H(seed, 10 + i);
                float drift = (H(seed, 30 + i) - 0.5f) * 4f;
                float y = ground + up * age - 9.8f * age * age;
                if (y < ground - 0.2f)
                    continue;
                float cool = Mathf.Clamp(age / 1.4f, 0f, 1f);
                var fill = cool < 0.3f ? LavaHot : cool < 0.7f ? LavaGlow : LavaDark;
                _paint.Disc(Bent(x + drift * age, y, z), 0.12f + 0.08f * H(seed, 50 + i), fill, LavaCrust with { A = cool }, false, 6);
            }
        }
    }
}
