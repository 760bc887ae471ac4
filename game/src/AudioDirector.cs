using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The race's sound: the course's music on the <c>Music</c> bus, looping on its measured loop; each race
/// event's effect from the sound bank on the <c>Sfx</c> bus as the clock passes it, and the stage's set-piece
/// cues as they come; and the weather beds under the place the camera is over. Nothing here changes the race:
/// a missing file is silence. When the clock jumps (a seek, a speed step), the events in between are skipped
/// rather than played at once.
/// </summary>
public partial class AudioDirector : Node
{
    /// <summary>Race ticks per second.</summary>
    private const double TickRate = 20;

    /// <summary>One-shot players; a busy field steals the one nearest its end.</summary>
    private const int Voices = 8;

    private readonly RaceView _view;
    private readonly List<AudioStreamPlayer> _voices = new();
    private SoundBank _bank;
    private AudioStreamPlayer _music;
    private (double Start, double End) _loop;
    private WeatherBeds _beds;
    private RaceResult _result;
    private int _cursor;
    private double _lastTime = -1;

    public AudioDirector(RaceView view) => _view = view;

    public AudioDirector() { }

    /// <summary>
    /// Makes the bus <paramref name="name"/> when there is none yet, sending to Master (the saved levels
    /// are applied again so the new bus gets its own), and sets its level.
    /// </summary>
    public static void EnsureBus(string name, float db)
    {
        int i = AudioServer.GetBusIndex(name);
        if (i < 0)
        {
            AudioServer.AddBus();
            i = AudioServer.BusCount - 1;
            AudioServer.SetBusName(i, name);
            AudioServer.SetBusSend(i, "Master");
            AudioSettings.Apply();
        }
        AudioServer.SetBusVolumeDb(i, db);
    }

    public override void _Ready()
    {
        _bank = SoundBank.Load();
        EnsureBus("Music", _bank.MusicDb);
        EnsureBus("Sfx", _bank.SfxDb);
        EnsureBus("Cries", _bank.CriesDb);
        AudioSettings.Load();
        AddChild(_music = new AudioStreamPlayer { Bus = "Music" });
        for (int i = 0; i < Voices; i++)
        {
            var p = new AudioStreamPlayer { Bus = "Sfx" };
            AddChild(p);
            _voices.Add(p);
        }
        AddChild(_beds = new WeatherBeds(_bank));
    }

    public override void _ExitTree() => _beds?.Silence();

    public override void _Process(double delta)
    {
        if (_view?.Result == null) return;
        double time = _view.Time;
        // A new result is a new race; the clock going back is a seek. Both start over from here.
        if (!ReferenceEquals(_view.Result, _result) || time < _lastTime - 1e-6) Begin(time);
        if (AudioCatchUp.IsJump(_lastTime, time, delta, _view.PlaybackSpeed)) Skip(time);
        _lastTime = time;

        _music.StreamPaused = _view.Paused;
        if (_loop.End > 0 && _music.Playing && _music.GetPlaybackPosition() >= _loop.End)
            _music.Seek((float)AudioCatchUp.MusicPosition(_music.GetPlaybackPosition(), _loop));
        foreach (var v in _voices) v.StreamPaused = _view.Paused;
        _beds.Update(delta, Weather(), _view.Paused);
        if (_view.Paused) return;

        var events = _result.Events;
        while (_cursor < events.Count && events[_cursor].Tick / TickRate <= time) Play(events[_cursor++]);
        // The stage's set pieces (a bell, thunder, lava) call their own sounds at their own levels.
        foreach (var (piece, volume) in SetPieceCues.Take())
            Voice(_bank.SetPiece(piece), _bank.SetPieceDb + Mathf.LinearToDb(volume));
    }

    /// <summary>The course's track from the start, and the event cursor at <paramref name="time"/>.</summary>
    private void Begin(double time)
    {
        _result = _view.Result;
        var (stream, loop) = _bank.Music(_result.Course, _result.Setup.Seed);
        _loop = loop;
        _music.Stream = stream;
        if (stream != null) _music.Play((float)AudioCatchUp.MusicPosition(time, loop));
        else _music.Stop();
        _lastTime = -1;
        Skip(time);
    }

    /// <summary>Moves the cursor past every event before <paramref name="time"/> without playing it.</summary>
    private void Skip(double time)
    {
        var events = _result.Events;
        _cursor = 0;
        while (_cursor < events.Count && events[_cursor].Tick / TickRate <= time) _cursor++;
    }

    /// <summary>The event's own sound when the bank lists one, else its kind's.</summary>
    private void Play(RaceEvent e)
    {
        string key = e.Source.Contains(':') ? e.Source[(e.Source.IndexOf(':') + 1)..] : e.Source;
        var pack = _view.Pack;
        var stream = e.Kind switch
        {
            RaceEventKind.Move => _bank.Move(key, pack?.Moves.FirstOrDefault(m => m.Key == key)?.Family),
            RaceEventKind.Ability => _bank.Ability(key, pack?.Reactions.GetValueOrDefault(key)?.FirstOrDefault()?.Effect),
            RaceEventKind.Item => _bank.Item(key, pack?.Items.FirstOrDefault(i => i.Key == key)?.Effect),
            RaceEventKind.Terrain => _bank.TerrainField(key),
            // The weather the change turns to is the line's weather word.
            RaceEventKind.WeatherChange => e.Line?.Args.FirstOrDefault(a => a.Kind == LineArgKind.Weather) is { Value: { } w }
                && Enum.TryParse<TorsaTec.Sim.Weather>(w, out var weather) ? _bank.Weather(weather) : null,
            _ => _bank.Kind(e.Kind),
        };
        Voice(stream, 0f);
    }

    /// <summary>Plays a one-shot on a free voice, or the one nearest its end.</summary>
    private void Voice(AudioStream stream, float db)
    {
        if (stream == null) return;
        var voice = _voices.FirstOrDefault(v => !v.Playing) ?? _voices.OrderBy(v => v.GetPlaybackPosition()).Last();
        voice.Stream = stream;
        voice.VolumeDb = db;
        voice.Play();
    }

    /// <summary>The beds' levels for the weather now over the stretch the camera is on.</summary>
    private WeatherBedMix.Levels Weather()
    {
        var theme = _view.CourseTheme;
        var geometry = _view.Geometry;
        if (theme == null || geometry == null) return default;
        int seg = Math.Clamp(geometry.SegmentAt(_view.CameraPosition.X), 0, _result.Course.Segments.Length - 1);
        var kind = _result.Course.Segments[seg].Kind;
        var look = seg < theme.Looks.Length ? theme.Looks[seg] : null;
        var place = WeatherBedMix.At(theme.Horizon, look?.Set, look?.Fx ?? theme.Fx, kind == SegmentKind.Swim, kind == SegmentKind.Fly);
        var sky = _view.WeatherNow;
        return WeatherBedMix.Mix(sky.Rain, sky.Sand, sky.Snow, theme.Weather == "storm", place);
    }
}
