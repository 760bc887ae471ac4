using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>The weather beds' shares of the sound, the pure part. Where you are sets how much wind, sea and roof a place has. What the sky does sets how much of each bed plays. These are their own types so the test can reach them without starting the game. `WeatherBedMix.Beds` is the order the five ogg files go in.</summary>
public static class WeatherBedMix
{
    /// <summary>Where you are: how much wind the place catches, how much sea it looks onto, and how much roof is over it — 0..1, by where you are.</summary>
    public readonly record struct Place(float Wind, float Sea, float Roof)
    {
        public static Place operator +(Place a, Place b) => new(a.Wind + b.Wind, a.Sea + b.Sea, a.Roof + b.Roof);

        public Place Times(float k) => new(Wind * k, Sea * k, Roof * k);
    }

    /// <summary>The five beds' levels, in `Beds` order.</summary>
    public readonly record struct Levels(float Rain, float HeavyRain, float Wind, float Sandstorm, float Sea)
    {
        /// <summary>
        /// Any index past 3 reads Sea, so only 0..4 are meaningful; the order must match Beds.
        /// </summary>
        public float this[int bed] => bed switch
        {
            0 => Rain,
            1 => HeavyRain,
            2 => Wind,
            3 => Sandstorm,
            _ => Sea,
        };

        public Levels Times(float k) => new(Rain * k, HeavyRain * k, Wind * k, Sandstorm * k, Sea * k);
    }

    /// <summary>
    /// Player slots follow this order, and Levels' indexer must agree with it.
    /// </summary>
    public static readonly string[] Beds = ["rain", "heavy-rain", "wind", "sandstorm", "sea"];
    public const string Rain = "rain";
    public const string HeavyRain = "heavy-rain";
    public const string Wind = "wind";
    public const string Sandstorm = "sandstorm";
    public const string Sea = "sea";

    /// <summary>An area's settings: its horizon ("hills", "peaks", "dunes", "snowfield", "coast", "sea"), its set piece ("cave", "interior", "glide", "jump", "bridge", "cliff", "pier"), its free ambience ("gusts", "surf" or none), whether its creatures swim, and whether they fly. A place where they fly catches wind.</summary>
    public static Place At(string horizon, string set, string fx, bool swim, bool fly)
    {
        // Each later source only raises wind via Max, except gusts, which force it to 1.
        var wind = (horizon is "peaks" ? 0.6f : horizon is "dunes" or "snowfield" ? 0.35f : 0f);
        wind = MathF.Max(wind, set is "bridge" ? 0.85f : set is "glide" or "jump" ? 0.7f : set is "cliff" ? 0.5f : 0f);
        if (fly) wind = MathF.Max(wind, 0.7f);
        if (fx == "gusts") wind = 1f;

        var by = horizon == Sea;
        var sea = by ? 0.55f : 0f;
        // The && binds before ||: a sea or pier set floods the sea bed unless the horizon is
        // hills, and a sea horizon floods it when creatures swim.
        if ((set == Sea || set == "pier") && horizon != "hills" || by && swim) sea = 1f;
        else if (by && set == "bridge") sea = 0.85f;

        var roof = (set is "cave" or "interior") ? 1f : 0f;
        return new Place(wind, sea, roof);
    }

    /// <summary>Which beds are up, and how far, from what the sky is doing and the place you're in. A storm turns the rain into heavy rain. The roof keeps most of it off you. Snow brings some wind, and the sand takes the wind to itself (the wind bed is `wind * (1 - sand)`).</summary>
    public static Levels Mix(float rain, float sand, float snow, bool storm, Place here)
    {
        // A full roof leaves 35% of rain, wind and sand; the sea bed gets 40% under a full roof (1
        // - 0.6).
        var roof = 1f - 0.65f * here.Roof;
        // In a storm all rain moves to the heavy bed: rain 0.8 gives Rain 0, HeavyRain 0.8.
        var hail = storm ? rain : 0f;
        return new Levels(Clamp(rain - hail) * roof, Clamp(hail) * roof,
                          Clamp(MathF.Max(here.Wind, 0.6f * snow) * (1f - sand)) * roof,
                          Clamp(sand) * roof, Clamp(here.Sea) * (1f - 0.6f * here.Roof));
    }

    private static float Clamp(float v) => Math.Clamp(v, 0f, 1f);
}

/// <summary>The weather's audio beds. There are five looping players, one for each bed. Each one eases toward the level `WeatherBedMix` gives for the weather over the place you're in. They pause with the game, and a bed that falls to nothing stops.</summary>
public partial class WeatherBeds : Node
{
    // The level under which a bed counts as nothing — stopped, so nothing in a lobby or a title card hisses.
    private const float Silent = 0.003f;
    // How fast a level moves toward its target, in seconds.
    private const double Ease = 0.8;
    // How long a bed waits before trying to start again when there isn't one in the bank — the caller calls every step, and this keeps the retry off the frame.
    private const double Retry = 1;

    private readonly SoundBank _bank;
    private readonly AudioStreamPlayer[] _players = new AudioStreamPlayer[WeatherBedMix.Beds.Length];
    private readonly float[] _level = new float[WeatherBedMix.Beds.Length];
    private readonly float[] _db = new float[WeatherBedMix.Beds.Length];
    private readonly double[] _wait = new double[WeatherBedMix.Beds.Length];
    private readonly RandomNumberGenerator _rng = new() { Seed = 23 };

    public WeatherBeds(SoundBank bank) => _bank = bank;

    /// <summary>Parameterless, so Godot can create it by its C# type. It loads its own bank.</summary>
    public WeatherBeds() => _bank = SoundBank.Load();

    public override void _Ready()
    {
        for (var i = 0; i < _players.Length; i++)
        {
            _players[i] = new AudioStreamPlayer { Bus = "Sfx" };
            AddChild(_players[i]);
        }
    }

    /// <summary>The mix applying, every step. Each bed's level eases toward `target`'s. A bed that reads as nothing stops rather than playing silence forever. A bed that reads as up and isn't playing starts at a random place in its loop.</summary>
    public void Update(double delta, WeatherBedMix.Levels target, bool paused)
    {
        // Frame-rate independent easing: with delta 0.8 s a level covers about 63% of the gap.
        var ease = 1 - (float)Math.Exp(-delta / Ease);
        for (var b = 0; b < _players.Length; b++)
        {
            var player = _players[b];
            // Pausing keeps each player's position and skips easing, so levels hold until
            // unpaused.
            player.StreamPaused = paused;
            if (paused) continue;
            _level[b] += (target[b] - _level[b]) * ease;
            // Both the level and the target must be below Silent, so a bed still fading in or out
            // keeps playing.
            if (_level[b] < Silent && target[b] < Silent)
            {
                _level[b] = 0;
                if (player.Playing) player.Stop();
            }
            else if (player.Playing || Start(b, delta))
                player.VolumeDb = _bank.AmbienceDb + _db[b] + Mathf.LinearToDb(Math.Max(_level[b], 0.0001f));
        }
    }

    /// <summary>Starts one bed at a random place in its loop (its volume is then set by `Update`), waiting out a retry when the bank has none.</summary>
    private bool Start(int bed, double delta)
    {
        // The countdown only runs while the bed wants to start, so a missing bed retries once a
        // second rather than every frame.
        if ((_wait[bed] -= delta) > 0) return false;
        var (stream, db) = _bank.Bed(WeatherBedMix.Beds[bed]);
        if (stream is null) { _wait[bed] = Retry; return false; }
        var player = _players[bed];
        player.Stream = stream;
        _db[bed] = db;
        // Start quiet so the first audible volume is the one Update sets right after.
        player.VolumeDb = -80;
        // A random offset keeps beds that start together from sounding in lockstep; the fixed seed
        // makes the offsets repeat run to run.
        player.Play((float)(_rng.Randf() * stream.GetLength()));
        return true;
    }

    /// <summary>The game stepping away from the field — the title card, a lobby, or ending it: every bed falls and stops, so nothing is playing over the screens there.</summary>
    public void Silence()
    {
        for (var i = 0; i < _players.Length; i++)
        {
            _level[i] = 0;
            // Clearing the wait lets a bed start on the next call after coming back.
            _wait[i] = 0;
            // Players may already be freed when this runs during teardown.
            if (GodotObject.IsInstanceValid(_players[i])) _players[i].Stop();
        }
    }
}
