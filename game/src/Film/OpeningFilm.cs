using System.Linq;
using Godot;

namespace TorsaTec.Game.Film;

/// <summary>
/// The opening film, Guiding Light, playing before the starter pick of a fresh install until watched once or dismissed. Dismissing stops the film and rolls into the next screen. The native desktop build hands the video to Godot's ogg-theora player; in the browser it is the file the page has downloaded to a path Godot's decoder can take, or nothing at all if there isn't one.
/// </summary>
public partial class OpeningFilm : Control
{
    public const string Scene = "res://scenes/OpeningFilm.tscn";
    public const string VideoPath = "res://content/film/guiding-light.ogv";
    public const string TimelinePath = "res://content/film/guiding-light.json";
    private const string PagePath = "/tmp/poke-opening.ogv";

    /// <summary>How long, in seconds, the page's film may take to arrive before it is given up.</summary>
    private const double WaitMost = 30;

    /// <summary>The showgoer's cut the game plays.</summary>
    public const int Cut = 1;

    private static (string Slot, bool Scripted)? _then;
    private (string Slot, bool Scripted) _next = ("current", false);

    public static bool Due => GameSettings.OpeningSeen < Cut && Offered && (OS.GetCmdlineUserArgs().Length == 0 || OS.GetCmdlineUserArgs().Contains("--opening-film"));

    /// <summary>Whether a film can be had — the native file, or the one the browser page has downloaded to a path Godot's decoder can take.</summary>
    public static bool Offered => GameSettings.InBrowser ? Page() != null : ResourceLoader.Exists(VideoPath);

    public static void Play(Node from, string slot, bool scripted)
    {
        _then = (slot, scripted);
        from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, Scene);
    }

    private FilmTimeline? _film;
    private FilmDrawn? _words;
    private Control? _frame;
    private VideoStreamPlayer? _player;
    private FilmSkip? _skip;
    private JavaScriptObject? _window;
    private double _waited;
    private float _db;
    private int _warm = -1;
    private bool _done;

    private static float Unity => -SoundBank.Load().MusicDb - Mathf.LinearToDb(0.8f);

    public override void _Ready()
    {
        if (_then is {} p) _next = p;
        _then = null;

        SetAnchorsPreset(LayoutPreset.FullRect);
        var black = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
        black.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(black);
        var aspect = new AspectRatioContainer { Ratio = 16f / 9f, StretchMode = AspectRatioContainer.StretchModeEnum.Fit, MouseFilter = MouseFilterEnum.Ignore };
        aspect.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(aspect);
        _frame = new Control { MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        aspect.AddChild(_frame);

        _words = new FilmDrawn { Draws = FilmDrawn.Part.Words };

        try { _film = FilmTimeline.Load(TimelinePath); }
        catch (System.Exception e) { GD.PushError($"The opening's words didn't load ({e.Message}); the video plays without them."); }

        _skip = new FilmSkip { Started = true };
        AddChild(_skip);
        _skip.Out += () => Finish();

        if (!GameSettings.InBrowser && ResourceLoader.Exists(VideoPath)) Start(GD.Load<VideoStream>(VideoPath));
        else if (Page() is {} w) { _window = w; w.Call("torsaTecOpening"); }
    }

    /// <summary>The page's film, once it has said it is there.</summary>
    private static JavaScriptObject? Page()
    {
        if (!OS.HasFeature("web")) return null;
        var w = JavaScriptBridge.GetInterface("window");
        return w != null && w.Get("torsaTecOpening").VariantType != Variant.Type.Nil ? w : null;
    }

    /// <summary>Stand the film up, and let the give-up line's warning clear.</summary>
    private void Start(VideoStream stream)
    {
        _skip!.Note = null;
        var music = SoundBank.Load();
        AudioDirector.EnsureBus("Music", music.MusicDb);
        AudioSettings.Load();
        _db = Unity;
        _player = new VideoStreamPlayer
        {
            Stream = stream, Expand = true, Bus = "Music", VolumeDb = _db,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _player.SetAnchorsPreset(LayoutPreset.FullRect);
        _player.Finished += () => _skip.Leave(true);
        _frame!.AddChild(_player);
        _frame.AddChild(_words!);
        MoveChild(_skip, -1);
        _warm = 0;
    }

    public override void _Process(double delta)
    {
        if (_done) return;
        if (_window != null) { Wait(delta); return; }
        if (_player == null) { Finish(shown: false); return; }
        if (_warm is >= 0 and < 3 && ++_warm == 3) _player.Play();
        if (_skip!.Leaving) _player.VolumeDb = _db + Mathf.LinearToDb(System.Math.Max(0.001f, _skip.Gain));
        Words(_player.IsPlaying() ? _player.StreamPosition : -1);
    }

    private void Words(double t)
    {
        if (_film == null || t < 0) { _words!.Visible = false; return; }
        var shot = _film.Shots[_film.ShotAt(t)];
        _words!.Show(shot, t - shot.Start, _frame!.Size);
    }

    /// <summary>The page's film, waited for; a failure says what it said, and a long wait is given up.</summary>
    private void Wait(double delta)
    {
        if (_skip!.Leaving) return;
        _waited += delta;
        var stateV = _window!.Get("torsaTecOpeningState");
        var state = stateV.VariantType == Variant.Type.String ? stateV.AsString() : "";
        if (state == "loading" && _waited < WaitMost)
        {
            if (_waited > 0.5 && _skip.Note == null) _skip.Note = GameText.Get("menu.loading");
            return;
        }
        _window = null;
        if (state == "ready")
        {
            Start(new VideoStreamTheora { File = PagePath });
            return;
        }
        GD.Print($"No opening video ({(state == "loading" ? "still downloading" : stateV.VariantType == Variant.Type.String ? state : "the page didn't say")}); on to the starter pick.");
        Finish(shown: state == "loading");
    }

    private void Finish(bool shown = true)
    {
        if (_done) return;
        _done = true;
        _player?.Stop();
        if (shown && GameSettings.OpeningSeen < Cut) GameSettings.SetOpeningSeen(Cut);
        CareerStarterScreen.Open(this, _next.Slot, _next.Scripted);
    }
}
