using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The camp's sound: a <c>Music</c> bus holding one looping track, a <c>Sfx</c> bus, and a
/// <c>Cries</c> bus, sending to Master. Scene audio references bus names, so the buses are built when
/// this autoload is ready rather than from Project Settings.</summary>
public partial class CampSound : Node
{
    private const string CampDir = "res://content/camp/audio", SharedDir = "res://content/audio";

    private readonly List<AudioStreamPlayer> _voices = new();
    private readonly Dictionary<string, AudioStream> _cache = new();
    private readonly Dictionary<string, double> _lastPlayed = new();
    private AudioStreamPlayer _music;
    private string _track;
    private float _musicDb;
    private float _duck;              // dB the music is under, eased back out
    private double _duckLeft;          // seconds until the music starts coming back up
    private Tween _fade;

    /// <summary>The live camp sound, or null between scenes.</summary>
    public static CampSound Current { get; private set; }

    public override void _EnterTree() => Current = this;
    public override void _ExitTree()
    {
        if (Current == this) Current = null;
        WebPacks.AudioArrived -= OnAudioArrived;
    }

    // Tracks whose file lives outside the camp's music folder.
    private static readonly Dictionary<string, string> Files = new()
    {
        ["camp"] = "res://content/audio/original/pd-camp.ogg",
    };

    /// <summary>Musical repeat per track, in seconds — (loop start, loop end). A positive end is enforced
    /// in _Process; end 0 leaves the stream to loop on its own from the start offset.</summary>
    private static readonly Dictionary<string, (double Start, double End)> Loops = new()
    {
        ["camp"] = (20.606054421768707, 111.98680272108844),   // the camp theme's measured run
        ["shop"] = (0.9752380952380952, 0d),
    };

    private const int Voices = 12;

    public override void _Ready()
    {
        var bank = SoundBank.Load();
        EnsureBus("Music", bank.MusicDb);
        EnsureBus("Sfx", bank.SfxDb);
        EnsureBus("Cries", bank.CriesDb);
        // The music level is fixed at 0 dB; the bank's music level is applied on the Music bus
        // instead.
        _musicDb = 0f;
        _music = new AudioStreamPlayer { Bus = "Music" };
        AddChild(_music);
        for (int i = 0; i < Voices; i++)
        {
            var p = new AudioStreamPlayer { Bus = "Sfx" };
            AddChild(p);
            _voices.Add(p);
        }
        AudioSettings.Load();
        WebPacks.AudioArrived += OnAudioArrived;
    }

    // The sound packs is unpacked: start the track the camp wanted, if it is still wanted.
    private void OnAudioArrived()
    {
        var track = _track;
        // A track that is already playing, or no track at all, needs no retry.
        if (track == null || _music.Playing) return;
        // The wanted track is cleared first, because Music returns early when asked for the track
        // it already holds.
        _track = null;
        Music(track);
    }

    private static void EnsureBus(string name, float db)
    {
        int i = AudioServer.GetBusIndex(name);
        // A new bus sends to Master, and the saved settings are applied again so the new bus picks
        // up them too.
        if (i < 0) { AudioServer.AddBus(); i = AudioServer.BusCount - 1; AudioServer.SetBusName(i, name); AudioServer.SetBusSend(i, "Master"); AudioSettings.Apply(); }
        AudioServer.SetBusVolumeDb(i, db);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Mute toggles through the same settings the settings screen uses.
        if (Controls.Pressed(e, "mute"))
            AudioSettings.Set(!AudioSettings.Muted);
    }

    public override void _Process(double delta)
    {
        // Only a positive loop end is enforced here; an end of 0 leaves the stream to loop by
        // itself.
        if (_track != null && _music.Playing && Loops.TryGetValue(_track, out var r) && r.End > 0)
        {
            double t = _music.GetPlaybackPosition();
            // Past the loop end the position is mapped back into the loop by AudioCatchUp, so a
            // frame that overshoots the end keeps its overshoot instead of snapping to the start.
            if (t >= r.End) _music.Seek((float)AudioCatchUp.MusicPosition(t, r));
        }
        // The duck: a Fanfare pulls the music under for its length, then lets it climb back.
        if (_duckLeft > 0)
        {
            _duckLeft -= delta;
            // The music sinks to 9 dB under at 60 dB a second, about 0.15 s, and climbs back at 12
            // dB a second, about 0.75 s.
            _duck = Mathf.MoveToward(_duck, 9f, (float)delta * 60f);
        }
        else _duck = Mathf.MoveToward(_duck, 0f, (float)delta * 12f);
        // A running fade owns the volume — assigning here would stamp over its eased values every frame.
        if (_fade == null || !_fade.IsRunning()) _music.VolumeDb = _musicDb - _duck;
    }

    private AudioStream Stream(string path)
    {
        if (_cache.TryGetValue(path, out var cached)) return cached;
        // A web build unpacks a pack on its own schedule, so a file that is not there yet is not cached as
        // missing while audio is still pending — the pack's arrival retries the call.
        if (ResourceLoader.Exists(path)) return _cache[path] = GD.Load<AudioStream>(path);
        // Outside a pending web pack a missing file is cached as null, so later lookups skip the
        // disk check.
        if (!WebPacks.AudioPending) _cache[path] = null;
        return null;
    }

    // The camp's own effects first, then the shared ones.
    private AudioStream Effect(string name) =>
        Stream($"{CampDir}/sfx/{name}.ogg") ?? Stream($"{SharedDir}/sfx/{name}.ogg");

    private void Play(AudioStream s, string bus, float pitch, float db, double gap)
    {
        if (s == null) return;
        double now = Time.GetTicksMsec() / 1000.0;
        string key = s.ResourcePath + bus;
        // The repeat gap is per stream and bus, so the same file on Sfx and Cries is throttled
        // separately; a call inside the gap is dropped, not queued.
        if (_lastPlayed.TryGetValue(key, out double last) && now - last < gap) return;
        var voice = _voices.FirstOrDefault(v => !v.Playing)
                    ?? _voices.OrderBy(v => v.GetPlaybackPosition()).Last();   // steal the one most finished
        // The time is stamped before the voice starts, so a rapid second call within the gap is
        // dropped even if this play is cut short.
        _lastPlayed[key] = now;
        voice.Bus = bus; voice.Stream = s; voice.PitchScale = pitch; voice.VolumeDb = db;
        voice.Play();
        MenuSound.Heard();
    }

    /// <summary>Play a one-shot on the Sfx bus, by base name (e.g. "blip", "clatter").</summary>
    public static void Sfx(string name, float pitch = 1f, float db = 0f, double gap = 0.03)
    {
        // Without a live camp sound the call does nothing.
        var c = Current; c?.Play(c.Effect(name), "Sfx", pitch, db, gap);
    }

    /// <summary>Play one of the stingers, and duck the music under it while it runs.</summary>
    public static void Fanfare(string name, float db = 0f)
    {
        var c = Current; if (c == null) return;
        var s = c.Effect(name); if (s == null) return;
        // The duck lasts 90% of the stinger's length and never shortens a duck already running, so
        // overlapping stingers keep the music under until the longest ends.
        c._duckLeft = Math.Max(c._duckLeft, s.GetLength() * 0.9);
        c.Play(s, "Sfx", 1f, db, 0.2);
    }

    /// <summary>Play a species' cry on the pitched Cries bus.</summary>
    public static void Cry(Species species, float pitch = 1f, float db = 0f)
    {
        var c = Current; c?.Play(c.Stream($"{SharedDir}/cries/{species.Id}.ogg"), "Cries", pitch, db, 0.3);
    }

    /// <summary>Cut to a track by name, or null for silence, with a short fade so a screen change is a
    /// break in the music rather than an edit. The track loops, using its entry in Loops where it has one.</summary>
    public static void Music(string track)
    {
        // Asking for the current track is a no-op, so a screen can call this every time it opens.
        var c = Current; if (c == null || track == c._track) return;
        c._track = track;
        // A new cut kills any fade still running, so two tweens never fight over the volume.
        c._fade?.Kill();
        var t = c._fade = c.CreateTween();
        // A track that is already running dips first and only restarts once it is under, so the cut is a
        // fade rather than a click. The first track of the run has nothing to fade out of, so it simply starts.
        if (c._music.Playing) t.TweenProperty(c._music, "volume_db", -40f, 0.5);
        t.TweenCallback(Callable.From(() =>
        {
            c._music.Stop();
            if (track == null) return;
            var s = c.Stream(Files.GetValueOrDefault(track) ?? $"{CampDir}/music/{track}.ogg");
            if (s == null) return;
            if (s is AudioStreamOggVorbis ogg)
            {
                var r = Loops.GetValueOrDefault(track);  // (0, 0) where nothing is looked up yet
                // With a loop end set, the stream does not loop itself and _Process seeks back
                // instead.
                ogg.Loop = r.End <= 0;                   // no end: the stream loops itself from the start offset
                ogg.LoopOffset = r.Start;
            }
            c._music.Stream = s;
            // The track starts at -30 dB so the tween below can bring it up without a jump.
            c._music.VolumeDb = -30f;
            c._music.Play();
        }));
        // Climb back to the music's level.
        if (track != null) t.TweenProperty(c._music, "volume_db", c._musicDb, 0.8);
    }
}
