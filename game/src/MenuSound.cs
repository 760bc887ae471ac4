using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Menu sound. UI cues share one 'Ui' bus, so the Settings screen's Sound
/// Effects slider controls all of them. Each cue borrows a sound file but
/// sets its own gain and pitch. This single node plays its own cues, the
/// menu theme on the 'Music' bus and the launcher's announcer. It also
/// hooks every button that enters the tree afterwards, so a screen only
/// has to build its buttons and they have sound.
/// </summary>
public partial class MenuSound : Node
{
    // The main menu theme.
    private const string MainTheme = "original/pd-main-theme";

    // Announcer clips.
    private const string VoiceDir = "res://content/audio/voice";

    private readonly List<AudioStreamPlayer> _voices = [];
    private readonly Dictionary<string, AudioStream> _cache = [];
    private readonly Dictionary<string, double> _last = [];
    private SoundBank _bank;
    private AudioStreamPlayer _theme;
    private AudioStreamPlayer _announcer;
    private (double A, double B) _themeLoop;

    /// <summary>The node that's alive, or null. The setting applies
    /// through it without a round-trip through the scene tree.</summary>
    public static MenuSound Current { get; private set; }

    /// <summary>One cue name, with its sound file, gain and pitch.</summary>
    private static readonly Dictionary<string, (string File, float Db, float Pitch)> Sounds = new()
    {
        ["move"] = ("Select", -7, 1f),
        ["select"] = ("Confirm", -2, 1f),
        ["back"] = ("Cancel", -4, 1f),
        ["deny"] = ("Cancel", -6, 0.85f),
        ["tab"] = ("Toggle", -5, 1f),
        ["start"] = ("Confirm", 0, 0.9f),
        ["speak"] = ("Speak", -12, 1f),
        ["pop"] = ("Confirm", -8, 1.25f),
        ["whoosh"] = ("DUN_Wind", -10, 1.5f),
    };

    // The themes the Settings picker steps between.
    public static readonly string[] MenuTracks = ["main-theme", "guiding-light"];

    /// <summary>Version id → exported track. Japanese is the default.</summary>
    public static readonly (string Id, string Track)[] GuidingLightVersions =
    [
        ("japanese", "original/pd-guiding-light"),
        ("english", "original/pd-guiding-light-english"),
        ("instrumental", "original/pd-guiding-light-instrumental"),
    ];

    /// <summary>The exported track for the chosen version — Japanese when the
    /// setting names one this build doesn't ship.</summary>
    public static string GuidingLight =>
        GuidingLightVersions[Math.Max(0, Array.FindIndex(GuidingLightVersions, v => v.Id == AudioSettings.GuidingLight))].Track;

    /// <summary>
    /// Any setting other than the second picker entry falls back to the main theme.
    /// </summary>
    private static string MenuTrack => AudioSettings.MenuMusic == MenuTracks[1] ? GuidingLight : MainTheme;

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        // Only the node that set Current clears it, so a second node that entered later is not
        // unset by the first leaving.
        if (Current == this) Current = null;
        WebPacks.AudioArrived -= OnAudioArrived;
    }

    public override void _Ready()
    {
        // Keeps running while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // A dedicated bus, created on first run, so the setting owns it.
        if (AudioServer.GetBusIndex("Ui") < 0)
        {
            // The new bus is appended last, so BusCount - 1 addresses it; Apply then gives it the
            // saved volume.
            AudioServer.AddBus();
            AudioServer.SetBusName(AudioServer.BusCount - 1, "Ui");
            AudioServer.SetBusSend(AudioServer.BusCount - 1, "Master");
            AudioSettings.Apply();
        }
        // Six voices let up to six cues and cries overlap before one is cut.
        for (var i = 0; i < 6; i++)
        {
            var voice = new AudioStreamPlayer { Bus = "Ui" };
            AddChild(voice);
            _voices.Add(voice);
        }
        // The menu theme plays on 'Music'.
        _bank = SoundBank.Load();
        if (AudioServer.GetBusIndex("Music") < 0)
            AudioDirector.EnsureBus("Music", _bank.MusicDb);
        _theme = new() { Bus = "Music" };
        AddChild(_theme);
        _announcer = new() { Bus = "Ui" };
        AddChild(_announcer);
        AudioSettings.Load();
        // Every button that enters the tree from now on gets its cues.
        GetTree().NodeAdded += Hook;
        // Audio that arrives later clears a track marked missing.
        WebPacks.AudioArrived += OnAudioArrived;
    }

    /// <summary>Per frame: the menu theme and the launcher's announcer,
    /// each fading while the screen they belonged to leaves.</summary>
    public override void _Process(double delta)
    {
        UpdateTheme(delta);
        UpdateAnnouncer(delta);
    }

    /// <summary>Plays the announcer's title call.</summary>
    public static void Announce()
    {
        if (Current is not { } m) return;
        const string clip = VoiceDir + "/title-ja.ogg";
        if (!ResourceLoader.Exists(clip)) return;
        m._announcer.Stream = GD.Load<AudioStream>(clip);
        m._announcer.VolumeDb = 0f;
        m._announcer.Play();
    }

    private const float AnnouncerFadeOut = 0.4f;

    // The theme fades in slowly and out faster.
    public const float ThemeFadeIn = 1.5f;
    public const float ThemeFadeOut = 0.6f;
    // Faster fade while the screen is leaving.
    public const float ThemeFadeLeaving = 0.2f;

    /// <summary>Whether the theme is playing while the Launcher is the
    /// screen up.</summary>
    public static bool LauncherMusicPlaying
        => Current is { _theme.Playing: true } m && m.GetTree().CurrentScene is Launcher;

    /// <summary>The theme's identity is the track — picking a new Menu Music
    /// setting while the screen is up has to be heard, not ignored.</summary>
    private string _themeTrack;
    private float _themeLevel;
    private float _themeTrim;
    /// <summary>Set when the track was absent, so it isn't looked up again
    /// every frame. Arrival clears it.</summary>
    private string _themeMissing;

    /// <summary>Whether the scene is a Career menu screen that keeps the
    /// menu theme playing.</summary>
    private static bool CareerMenuScreen(Node scene) => MenuLaunch.Active && (scene is CareerSetupScreen s
        ? !s.PlaysOpening
        : scene is CareerStarterScreen);

    /// <summary>The menu theme, whichever screen is up: started when it is
    /// wanted, faded out when it isn't, and looped within the track.</summary>
    private void UpdateTheme(double delta)
    {
        var scene = GetTree().CurrentScene;
        var screen = MenuLaunch.Active ? scene as MenuScreen : null;
        var career = CareerMenuScreen(scene);
        string wanted;
        if (screen is { IsLeaving: false } or { MusicCarriesOn: true } || career)
            wanted = MenuTrack;
        else
            // the Guiding Light intro needs its track
            wanted = scene is Launcher { MusicWanted: true } ? GuidingLight : null;
        // A track marked missing is not asked for again until audio arrives; comparing against the
        // wanted name lets a different choice still be tried at once.
        if (wanted != null && !_theme.Playing && _themeMissing != wanted)
        {
            // Through the shared bank: a track that arrived between
            // plays is heard now.
            var (stream, trackLoop) = _bank.Track(wanted);
            if (stream == null)
            {
                _themeMissing = wanted;
                return;
            }
            _themeTrack = wanted;
            _themeLoop = trackLoop;
            _themeLevel = 0f;
            _theme.Stream = stream;
            _theme.VolumeDb = -80f;
            _theme.Play();
        }
        if (!_theme.Playing) return;
        // A different wanted track counts as not arriving, so the old one fades out and stops, and
        // the next frame starts the new one from silence.
        var arriving = wanted != null && wanted == _themeTrack;
        // The theme fades in over 1.5 s, out over 0.6 s and out over 0.2 s while the screen
        // leaves; MoveToward steps by delta / fade, so at 60 fps a fade-in gains about 0.011 of
        // level per frame.
        var fade = arriving ? ThemeFadeIn
            : screen is { IsLeaving: true } ? ThemeFadeLeaving
            : ThemeFadeOut;
        _themeLevel = Mathf.MoveToward(_themeLevel, arriving ? 1f : 0f, (float)delta / fade);
        if (_themeLevel <= 0f && !arriving) { _theme.Stop(); return; }
        // The trim is fixed only while arriving, so a Career screen's -3 dB holds through the
        // fade-out that follows it.
        if (arriving) _themeTrim = career ? -3f : 0f;
        // LinearToDb of zero would be negative infinity, so the level is floored at 0.0001, which
        // is -80 dB, the same volume a fresh play starts from.
        _theme.VolumeDb = Mathf.LinearToDb(Math.Max(_themeLevel, 0.0001f)) + _themeTrim;
        // Loop within the track with no seam.
        if (_themeLoop.B <= 0) return;
        var position = _theme.GetPlaybackPosition();
        if (position >= _themeLoop.B)
            _theme.Seek((float)AudioCatchUp.MusicPosition(position, _themeLoop, 0));
    }

    /// <summary>Fades the announcer out once its screen is leaving or gone.</summary>
    private void UpdateAnnouncer(double delta)
    {
        if (!_announcer.Playing) return;
        // The announcer keeps full volume while its menu screen is up and not leaving.
        if (MenuLaunch.Active && GetTree().CurrentScene is MenuScreen { IsLeaving: false }) return;
        // The fade works in linear gain: at 60 fps and full volume the announcer loses about 0.042
        // per frame and is silent after 0.4 s.
        var linear = Mathf.DbToLinear(_announcer.VolumeDb) - (float)delta / AnnouncerFadeOut;
        if (linear <= 0f) { _announcer.Stop(); return; }
        _announcer.VolumeDb = Mathf.LinearToDb(linear);
    }

    /// <summary>New audio arrived, so a missing track is looked up again.</summary>
    private void OnAudioArrived() => _themeMissing = null;

    public static void Play(string name)
        => Current?.PlayNow(name);

    private void PlayNow(string name)
    {
        if (!Sounds.TryGetValue(name, out var cue)) return;
        var now = Time.GetTicksMsec() / 1000.0;
        // HushMoves silences only the move cue, so a press or back sound inside the 100 ms window
        // still plays.
        if (name == "move" && now < _hushUntil) return;
        // A cursor crossing several rows arrives as a burst — hear it as
        // one note, not a run.
        if (_last.TryGetValue(name, out var t) && now - t < 0.04) return;
        _last[name] = now;
        // A hover's cue doesn't count as the press that came after it.
        if (name != "move") Heard();
        if (!_cache.TryGetValue(cue.File, out var stream))
        {
            // Camp's copy first, then the shared one.
            var path = new[]
            {
                $"res://content/camp/audio/sfx/{cue.File}.ogg",
                $"res://content/audio/sfx/{cue.File}.ogg",
            }.FirstOrDefault(p => ResourceLoader.Exists(p));
            // A file found nowhere is cached as null, so it is not searched for again on every
            // play.
            _cache[cue.File] = stream = path != null ? GD.Load<AudioStream>(path) : null;
        }
        if (stream == null) return;
        // When all six voices are busy the first is cut and reused, so a seventh overlapping sound
        // replaces the one on voice zero.
        var voice = _voices.FirstOrDefault(v => !v.Playing) ?? _voices[0];
        voice.Stream = stream;
        voice.VolumeDb = cue.Db;
        voice.PitchScale = cue.Pitch;
        voice.Play();
    }

    /// <summary>Plays a single Pokémon's recorded cry, on a free voice so
    /// cries in quick succession stack rather than cut.</summary>
    public static void Cry(Species species)
    {
        if (Current is not { } m) return;
        var path = $"res://content/audio/cries/{species.Id}.ogg";
        if (!ResourceLoader.Exists(path)) return;
        var voice = m._voices.FirstOrDefault(v => !v.Playing) ?? m._voices[0];
        voice.Stream = GD.Load<AudioStream>(path);
        voice.VolumeDb = -4f;
        voice.PitchScale = 1f;
        voice.Play();
        Heard();
    }

    /// <summary>When this frame's press was heard — so it is not heard a
    /// <b>second</b> time by the press signal that follows in the same
    /// frame. One event, one sound: a screen that acts on a press calls
    /// this at the act.</summary>
    private static ulong _heardFrame;

    public static void Heard() => _heardFrame = Engine.GetProcessFrames();

    /// <summary>Connects a button's move/confirm/back cues, once, when it
    /// lands in the tree. Done on NodeAdded rather than per screen, so a
    /// new screen needs nothing before its buttons have sound.
    /// </summary>
    private static void Hook(Node node)
    {
        // A button with the "silent" meta gets no cues at all; each node is hooked when it is
        // added to the tree.
        if (node is not BaseButton b || b.HasMeta("silent")) return;
        // A hover while the left button is held is silent, so dragging across buttons does not
        // chatter, and disabled buttons stay quiet.
        b.MouseEntered += () => { if (!b.Disabled && !Input.IsMouseButtonPressed(MouseButton.Left)) Later("move"); };
        // Focus moved by the pointer already gets the hover cue; only keyboard or pad navigation
        // adds a move here.
        b.FocusEntered += () => { if (Navigating()) Later("move"); };
        b.Pressed += () => Later(Backs(b) ? "back" : "select");
    }

    /// <summary>Deferred a frame, and skipped when a press was already
    /// heard in the frame it was asked for.
    /// </summary>
    private static void Later(string name)
    {
        var frame = Engine.GetProcessFrames();
        // The frame is captured when the cue is asked for; if a screen calls Heard during that
        // frame, the deferred play is dropped.
        Callable.From(() => { if (_heardFrame != frame) Play(name); }).CallDeferred();
    }

    /// <summary>Whether the input that moved focus was navigating (arrows,
    /// Tab, D-pad) as against the pointer arriving.</summary>
    private static bool Navigating()
        => "ui_up ui_down ui_left ui_right ui_focus_next ui_focus_prev"
            .Split(' ').Any(a => Input.IsActionJustPressed(a));

    private static bool Backs(BaseButton b)
    {
        // The "back" meta forces the back cue whatever the button's text says.
        if (b.HasMeta("back")) return true;
        // By what the button says, from the word list the catalogue owns. The
        // words themselves are per language.
        return b is Button { Text: { } t } && GameText.Get("menu.sound.back-words").ToUpperInvariant()
            .Split('|').Any(w => w.Length > 0 && t.ToUpperInvariant().Contains(w));
    }

    /// <summary>Mutes the move cue for the next 100 ms.</summary>
    private static double _hushUntil;
    public static void HushMoves() => _hushUntil = Time.GetTicksMsec() / 1000.0 + 0.1;
}
