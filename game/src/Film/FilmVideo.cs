using System;
using System.Globalization;
using System.Linq;
using Godot;

namespace TorsaTec.Game.Film;

/// <summary>
/// The opening film, a short video with its own soundtrack. It plays the bundled
/// video if there is one. Otherwise, in the web build, the page downloads it to
/// /tmp/poke-film.ogv while a black screen shows. The soundtrack plays on the music
/// bus. The test rig can supply its own file (<c>--film-video=…</c>) and can press at
/// given moments (<c>--film-press=…</c>).
/// </summary>
public partial class FilmVideo : Control
{
    // The bundled film (the web build may leave it out).
    public const string VideoPath = "res://content/film/video/intro.ogv";

    // Where the web page writes the downloaded film.
    private const string PagePath = "/tmp/poke-film.ogv";

    // How long to wait for the download before carrying on without it.
    private const double WaitMost = 30;

    private FilmLaunch.From _launch;
    private VideoStreamPlayer _player;
    private FilmSkip _skip;
    private JavaScriptObject _window;
    private double _waited;
    private float _db;
    private int _press;
    private bool _done;
    private readonly double[] _presses = TestPresses();

    public override void _Ready()
    {
        _launch = FilmLaunch.Take();
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Black all around; the video is held to its own shape and centered, so a
        // desktop window other than 16:9 curtains it instead of stretching it.
        var backdrop = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
        backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);
        _skip = new FilmSkip { Started = true }; // no "press any key"
        AddChild(_skip);
        _skip.Out += () => Finish();
        if (TestFile() is { } path)   // a file the rig rendered
        {
            // Theora reads the file by path at play time, so the rig's file needs no import.
            var stream = new VideoStreamTheora(); stream.File = path;
            Start(stream);
        }
        else if (ResourceLoader.Exists(VideoPath)) Start(GD.Load<VideoStream>(VideoPath));
        else if (Page() is { } window) // the web build's: the page is downloading it
        { _window = window; window.Call("torsaTecFilm", GameText.Language.Code); }
    }

    private static JavaScriptObject Page()
    {
        if (!OS.HasFeature("web")) return null;
        var window = JavaScriptBridge.GetInterface("window");
        // Null unless the page defines torsaTecFilm, so Offered is false on a web page that can't
        // download.
        return window == null || window.Get("torsaTecFilm").VariantType == Variant.Type.Nil ? null : window;
    }

    /// <summary>The test rig's own film file.</summary>
    private static string TestFile() => Arg("--film-video");

    /// <summary>The moments, in seconds of the film, at which the test rig presses.</summary>
    private static double[] TestPresses()
    {
        var moments = Arg("--film-press");
        // A malformed moment throws here, while the field is initialised, before _Ready runs.
        return moments == null ? [] : [.. moments.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture))];
    }

    private static string Arg(string name)
    {
        var args = OS.GetCmdlineUserArgs();
        var at = Array.IndexOf(args, name);
        // The flag's value is the next argument; a flag given last, or not at all, yields null.
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>The player's own volume, set against the music bus's level.</summary>
    private static float Unity => -SoundBank.Load().MusicDb - Mathf.LinearToDb(0.8f);

    /// <summary>Whether there's a film to show at all: a bundled one, or a web page
    /// that can download it.</summary>
    public static bool Offered => ResourceLoader.Exists(VideoPath) || Page() != null;

    private void Start(VideoStream stream)
    {
        _skip.Note = null;
        var bank = SoundBank.Load();
        // The bus must exist before the player is routed to it below.
        AudioDirector.EnsureBus("Music", bank.MusicDb); // so the track follows the music slider
        AudioSettings.Load();
        _db = Unity;
        // Centered at 16:9, black bars left over around it on a window of any other shape.
        var frame = new AspectRatioContainer { Ratio = 16f / 9f, StretchMode = AspectRatioContainer.StretchModeEnum.Fit, MouseFilter = MouseFilterEnum.Ignore };
        frame.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(frame);
        _player = new VideoStreamPlayer
        {
            Stream = stream, Expand = true, Bus = "Music", VolumeDb = _db, MouseFilter = MouseFilterEnum.Ignore,
        };
        _player.Finished += () => _skip.Leave(false);
        frame.AddChild(_player);
        // Keeps the skip layer drawn above the video frame just added.
        MoveChild(_skip, -1);
        _warm = 0; // start counting frames before playback
    }

    // Playback starts a few frames after the player is set up, and the page is told
    // it's ready at that point.
    private const int PlayedFrame = 3;
    private int _warm = -1;

    public override void _Process(double delta)
    {
        if (_done) return;
        if (_window != null) { Wait(delta); return; } // the web build, still downloading
        // Neither a test file, a bundled video nor a page to download from: leave at once, marked
        // as not shown.
        if (_player == null) { Finish(false); return; } // no video here either

        // Counts to PlayedFrame exactly once: _warm stays -1 until Start sets it to 0, then stops
        // at 3, so Play and the page's ready signal happen a single time.
        if (_warm >= 0 && _warm < PlayedFrame && ++_warm == PlayedFrame) { _player.Play(); WebPage.Ready(); }
        // While leaving, the track fades along with the skip's fade.
        if (_skip.Leaving)
            _player.VolumeDb = _db + Mathf.LinearToDb(Math.Max(0.001f, _skip.Gain));

        // A late frame can pass several moments at once; the loop presses once per moment, so none
        // is lost, and only while playing, so a paused or stopped player sends none.
        while (_press < _presses.Length && _player.IsPlaying() && _player.StreamPosition >= _presses[_press])
        {
            _press++;                                      // the next moment, and any later one already passed
            _skip.Press(false);                            // the test rig's press at this moment
        }
    }

    /// <summary>Polls the web page's download: starts the film once it's ready, and
    /// carries on without it after <see cref="WaitMost"/> or on any other answer.</summary>
    private void Wait(double delta)
    {
        // After a skip click no film will start; leaving is left to the skip's fade and its Out
        // event.
        if (_skip.Leaving) return; // the click to skip; nothing left to fetch
        _waited += delta;
        var state = _window.Get("torsaTecFilmState");
        var loading = state.VariantType == Variant.Type.String && state.AsString() == "loading";
        if (loading && _waited < WaitMost)
        {
            // After half a second, show a loading note instead of a blank screen.
            if (_waited > 0.5 && _skip.Note == null) _skip.Note = GameText.Get("menu.loading");
            return;
        }
        // Cleared before choosing, so _Process stops polling whichever way this goes.
        _window = null;
        if (state.VariantType == Variant.Type.String && state.AsString() == "ready")
        { var stream = new VideoStreamTheora(); stream.File = PagePath; Start(stream); return; }
        GD.Print("No film video (" + (loading ? "still downloading" : state.VariantType == Variant.Type.String ? state.AsString() : "the page didn't say") + "); on without it.");
        // A download still running at the timeout counts as shown; any other answer, or none,
        // counts as not shown.
        Finish(shown: loading);
    }

    private void Finish(bool shown = true)
    {
        // Both the skip's Out and the early exits in _Process can get here; only the first call
        // hands over.
        if (_done) return;
        _done = true;
        _player?.Stop();
        FilmLaunch.Done(this, _launch, null, shown);
    }
}
