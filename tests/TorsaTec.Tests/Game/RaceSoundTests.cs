/*
 * Tests the audio catch-up maths and the weather sound mix. A loop is kept only when its end lies
 * inside the track, and positions past the loop end wrap back by the loop's length. Seeks are told
 * apart from fast frames, and storms and roofs change the rain.
 */
using TorsaTec.Game;

namespace TorsaTec.Tests.Game;

public class RaceSoundTests
{
    [Fact]
    public void TheMusicLoopsOnItsMeasuredLoopKeepingTheOvershoot()
    {
        var loop = AudioCatchUp.LoopSpan((10.0, 50.0), 60.0);
        Assert.Equal((10.0, 50.0), loop);
        Assert.Equal(42.0, AudioCatchUp.MusicPosition(42.0, loop));
        // 52.5 is 2.5 past the loop end at 50, so it wraps back by 40 to 12.5.
        Assert.Equal(12.5, AudioCatchUp.MusicPosition(52.5, loop), 6);
        // A loop end past the track's end is no loop: the stream repeats by itself.
        Assert.Equal((10.0, 0.0), AudioCatchUp.LoopSpan((10.0, 70.0), 60.0));
    }

    [Fact]
    public void ASeekIsAJumpButAFastFrameIsNot()
    {
        // A previous position of -1 does not count as a jump.
        Assert.False(AudioCatchUp.IsJump(-1, 5.0, 0.016, 1f));
        // At 4x, a 0.016 s frame moves 0.064, so a step of exactly 0.064 is not a jump.
        Assert.False(AudioCatchUp.IsJump(5.0, 5.064, 0.016, 4f));
        Assert.True(AudioCatchUp.IsJump(5.0, 20.0, 0.016, 1f));
        Assert.True(AudioCatchUp.IsJump(20.0, 5.0, 0.016, 1f));
    }

    [Fact]
    public void AStormTurnsTheRainHeavyAndARoofKeepsMostOfItOff()
    {
        var open = WeatherBedMix.At("hills", null, null, false, false);
        var storm = WeatherBedMix.Mix(0.8f, 0f, 0f, true, open);
        Assert.Equal(0f, storm.Rain);
        Assert.Equal(0.8f, storm.HeavyRain, 5);
        var cave = WeatherBedMix.At("hills", "cave", null, false, false);
        // Under a cave roof, rain is scaled to 0.35 of its open-air level.
        Assert.Equal(0.8f * 0.35f, WeatherBedMix.Mix(0.8f, 0f, 0f, false, cave).Rain, 5);
    }
}
