/*
 * Plays an opening film whose shots, camera paths, cast, effects, music and sound cues come from a
 * timeline file, over a road stage built from a course. `_Ready` builds the stage and its child
 * layers, and `_Process` turns the current film time into a shot through `Play`, which drives
 * camera, light, weather, cast and effects and then calls `Music` and `Sounds`. Launched from the
 * game, the film first warms each shot behind a cover, then runs on a clock that follows the
 * music, with a skip that fades it out and hands off through `Finish`. Run from the command line,
 * it steps frame by frame at the film's Fps, saves PNG stills at the requested times, and quits.
 * Every author coordinate becomes a world point through `Place`, and `_lastWorld` and `_lastT`
 * carry the previous frame so one-shot effects fire only when their time is crossed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using TorsaTec.Game.Art;
using TorsaTec.Game.Hd2d;
using TorsaTec.Online;
namespace TorsaTec.Game.Film;

/// <summary>
/// The opening film. Every shot, its camera path, its painted cast, its music and its
/// sounds are data in <c>res://content/film/intro.json</c>; this node reads them and plays
/// them back, either from the menu in step with the music or frame by frame for stills.
/// A shot's <c>space</c> says how its coordinates are read: <c>road</c> rides the graded
/// track, a set stands at its own origin, <c>comp</c> is drawn over the bedroom set.
/// </summary>
public partial class IntroFilm : Godot.Node
{
    /// <summary>The road the film rides when its data names none.</summary>
    public const string RoadPath = "res://content/film/intro-film-road.json";

    FilmTimeline _film;
    TrackGeometry _geometry;
    TorsaTec.Game.Hd2d.Hd2dStage _stage;
    FilmCast _cast;
    FilmSets _sets;
    FilmEffects _fx;
    FilmOverlay _overlay;
    FilmSplitView _split;
    WeatherFx _weather;
    /// <summary>
    /// Index of the next cue in `_cues` that `Sounds` has not yet started.
    /// </summary>
    int _cue;
    /// <summary>
    /// Size of the sound-player pool; when every voice is busy, the one that has played longest is
    /// reused.
    /// </summary>
    const int Voices = 16;
    /// <summary>
    /// Seconds over which a cue with a set length fades out before its end.
    /// </summary>
    const double FadeOut = 0.12;
    /// <summary>
    /// Still-mode start time; moved earlier to the first capture when `--shots` names any.
    /// </summary>
    double _from;
    /// <summary>
    /// Still-mode quit time; only values above zero are checked.
    /// </summary>
    double _quitAt = -1;
    /// <summary>
    /// Film time of the previous frame, -1 before the first; `Sounds` uses it to spot jumps and
    /// `Play` uses it to find crossed one-shot times.
    /// </summary>
    double _lastT = -1;
    readonly List<AudioStreamPlayer> _music = new();
    readonly List<AudioStreamPlayer> _voices = new();
    /// <summary>
    /// Voices whose cue has a length, with that cue's end time and base volume, so `Sounds` can
    /// fade and stop them.
    /// </summary>
    readonly Dictionary<AudioStreamPlayer, (double End, float Db)> _ending = new();
    /// <summary>
    /// Sound cache by file name; a missing file is stored as null, so its lookup happens only once.
    /// </summary>
    readonly Dictionary<string, AudioStream> _sounds = new();
    List<FilmCue> _cues = new();
    /// <summary>
    /// Stills still to save, as film time and file name, kept in time order.
    /// </summary>
    readonly Queue<(double At, string Id)> _captures = new();
    readonly List<string> _shotIds = new();
    readonly List<double> _shotTimes = new();
    /// <summary>
    /// In game, each music part is started only once, so a part that stops is not restarted.
    /// </summary>
    readonly HashSet<int> _partsPlayed = new();

    public override void _Ready()
    {
        // The launch mode comes first, because `--film-game` in `ParseArgs` only applies when no
        // launch was taken.
        _launch = FilmLaunch.Take();
        ParseArgs();
        // A run from the game drops every still-mode option, so it plays from the start with no
        // captures and no quit time.
        if (InGame) { _quitAt = -1; _labels = false; _comps = _shotDir = _filmPath = null;
                      _from = 0; _shotIds.Clear(); _shotTimes.Clear(); }
        _film = FilmTimeline.Load(_filmPath ?? "res://content/film/intro.json");
        TorsaTec.Sim.Course course = JsonSerializer.Deserialize<TorsaTec.Sim.Course>(
            GameContent.ReadText(_film.Road ?? RoadPath), TorsaTec.Sim.ContentJson.Options);
        _geometry = new TrackGeometry(course);
        TrackTheme theme = TrackTheme.Load(course);
        Hd2dProjection.Active = true;
        Hd2dCurve.Build(_geometry);
        Hd2dProjection.SetGround(_geometry);
        ArtCourse.Use();
        Hd2dTerrain.Teams = new Color[] {
            new("#c81d27"), new("#2f6fd6"), new("#f2c230"), new("#2f9e5b") };
        _stage = new() { Geometry = _geometry, Theme = theme, Bends = true };
        AddChild(_stage);
        AddChild(_stage.MakePostFx(3));
        _split = new(); AddChild(_split);
        _stage.FilmCamera.CullMask &= ~(1u << 19);
        var fog = new CanvasLayer { Layer = 4 }; AddChild(fog);
        _weather = new(); fog.AddChild(_weather);
        _sets = new(); AddChild(_sets);
        _fx = new(); AddChild(_fx);
        _cast = new(); AddChild(_cast);
        _overlay = new() { CompsDir = _comps, Labels = _labels, Draws = _draws };
        AddChild(_overlay);
        if (InGame) BuildSkip();
        // From a launch, the overlay is given the film's final shot.
        if (_launch == FilmLaunch.From.Launch) _overlay.Holds = _film.Shots[^1];

        // A muted run creates no players, so `Music` and `Sounds` return at once on their empty
        // lists and `_cues` stays empty.
        if (!_mute) {
            SoundBank mix = SoundBank.Load();
            AudioDirector.EnsureBus("Music", mix.MusicDb);
            AudioDirector.EnsureBus("Sfx", mix.SfxDb);
            AudioDirector.EnsureBus("Cries", mix.CriesDb);
            AudioSettings.Load();
            FilmMusic m = _film.Music;
            if (m != null && ResourceLoader.Exists(m.Track)) {
                AudioStream track = GD.Load<AudioStream>(m.Track);
                // One player per music part, all on the same track, so the parts can overlap and
                // each can seek on its own.
                foreach (double?[] part in m.Parts)
                    _music.Add(new AudioStreamPlayer { Stream = track, Bus = "Music",
                        VolumeDb = -mix.MusicDb });
                foreach (AudioStreamPlayer p in _music) AddChild(p);
            }
            _cues = _film.Cues();
            // A fixed pool of voices; cues never create players, they take one from this pool.
            for (int i = 0; i < Voices; i++) {
                var voice = new AudioStreamPlayer { Bus = "Sfx" };
                AddChild(voice); _voices.Add(voice);
            }
        }
        // Each named shot is captured at its midpoint; an id that matches no shot is dropped
        // without notice.
        foreach (string id in _shotIds) {
            FilmShot shot = _film.Shots.FirstOrDefault(s => s.Id == id);
            if (shot != null) _captures.Enqueue((shot.Start + shot.Duration * 0.5, shot.Id));
        }
        // Time captures are named by their time, so 12.5 becomes `012.50`.
        foreach (double t in _shotTimes)
            _captures.Enqueue((t, t.ToString("000.00", CultureInfo.InvariantCulture)));
        // Shot stills in timeline order, whatever the order they were named in — the
        // review digests a directory and wants `025-study` before `040-scene`.
        var sorted = _captures.OrderBy(c => c.At).ToList();
        _captures.Clear();
        foreach (var capture in sorted) _captures.Enqueue(capture);
        // With named shots, playback starts no later than the earliest capture, so the first still
        // is reached at once.
        if (_captures.Count > 0 && _shotIds.Count > 0)
            _from = Math.Min(_from, _captures.Peek().At);
    }

    void ParseArgs()
    {
        // The invariant culture makes `1.5` parse the same on every locale.
        static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        string[] args = OS.GetCmdlineUserArgs();
        // Options that need a value match only when one follows, so a trailing `--from` is
        // ignored; unknown arguments are skipped.
        for (int i = 0; i < args.Length; i++)
            switch (args[i]) {
                case "--from" when i + 1 < args.Length: _from = D(args[++i]); break;
                case "--quit-at" when i + 1 < args.Length: _quitAt = D(args[++i]); break;
                case "--screenshot" when i + 1 < args.Length: _shotDir = args[++i]; break;
                case "--at" when i + 1 < args.Length:
                    _shotTimes.AddRange(args[++i].Split(',').Select(D)); break;
                case "--shots" when i + 1 < args.Length:
                    _shotIds.AddRange(args[++i].Split(',')); break;
                case "--comps" when i + 1 < args.Length: _comps = args[++i]; break;
                case "--film" when i + 1 < args.Length: _filmPath = args[++i]; break;
                case "--labels": _labels = true; break;
                case "--mute": _mute = true; break;
                case "--no-words": _draws = FilmDrawn.Part.Picture; break;
                case "--film-game": if (_launch == FilmLaunch.From.None)
                        _launch = FilmLaunch.From.Launch; break;
                case "--film-from" when i + 1 < args.Length: _gameFrom = D(args[++i]); break;
                case "--film-press" when i + 1 < args.Length:
                    // Film times at which a press of the skip is simulated; `GameClock` pops them
                    // as the clock passes each one.
                    foreach (double t in args[++i].Split(',').Select(D)) _presses.Enqueue(t);
                    break;
            }
    }

    string _shotDir, _filmPath, _comps;
    bool _mute, _labels;
    (double At, string Id)? _saving;
    /// <summary>
    /// Frames stepped since `_from` in still mode.
    /// </summary>
    int _frame;
    /// <summary>
    /// The shot whose world was drawn last frame; a change triggers the furniture and effect resets
    /// in `Play`.
    /// </summary>
    FilmShot _lastWorld;
    /// <summary>
    /// Set on the first `_Process` so the towers, banners and road props are built only once.
    /// </summary>
    bool _towers;
    FilmDrawn.Part _draws;
    FilmLaunch.From _launch;
    FilmSkip _skip;
    /// <summary>
    /// The film's in-game clock in seconds.
    /// </summary>
    double _clock;
    /// <summary>
    /// Position in `_warmAt`; it runs one past the end, and that one frame uncovers the film and
    /// starts the clock.
    /// </summary>
    int _warm;
    double _warmT;
    /// <summary>How far the film's clock may stray from the music before it is pulled back.</summary>
    const double Drift = 0.08;
    double _gameFrom;
    bool _done;
    /// <summary>
    /// The last drawn frame of a launch that played to its end, handed on by `Finish`.
    /// </summary>
    Texture2D _lastPicture;

    public override void _Process(double delta)
    {
        if (!_towers) {
            _towers = true;
            // The towers stand only when the film brings its own floodlights or rides
            // the default road.
            _fx.Build(_film.Road != null && !_film.Shots.Any(s => s.Fx?.Floods != null)
                ? new() : Towers());
            // Props belong to the road rather than to any shot, so they are placed through an
            // empty shot.
            var road = new FilmShot();
            foreach (FilmProp p in _film.Props)
                if (p.Kind == "banner")
                    _fx.Banner(Place(road, p.Along, p.Lanes[0], 0),
                               Place(road, p.Along, p.Lanes[1], 0), p.Up, FilmTimeline.Word(p.Text));
            _sets.RoadProps(_film.Props, (a, l, u) => Place(road, a, l, u));
            // The road's own furniture starts hidden; each world turns it on as it needs it.
            _stage.FilmFurniture(false);
        }
        // Once the last capture is saved, the run quits without drawing another frame.
        if (_saving is { } saving) {
            if (_shotDir != null) {
                DirAccess.MakeDirRecursiveAbsolute(_shotDir);
                string path = _shotDir + "/film-" + saving.Id + ".png";
                GetViewport().GetTexture().GetImage().SavePng(path);
                GD.Print($"Saved {path}");
                _saving = null;
                if (_captures.Count == 0) { GetTree().Quit(); return; }
            }
        }
        if (InGame) {
            if (_done) return;
            double t = GameClock(delta);
            // Warm frames draw a shot without advancing music, sounds or `_lastT`.
            if (t < 0) { Play(_warmT); return; }
            if (t >= _film.Length) {
                // A launch that reaches the end keeps its final frame as a texture before the skip
                // leaves.
                if (_launch == FilmLaunch.From.Launch)
                    _lastPicture = ImageTexture.CreateFromImage(
                        GetViewport().GetTexture().GetImage());
                _skip.Leave(false); return;
            }
            Play(t);
            // While the skip is leaving, the picture still moves but music and cues stop
            // advancing, and `Leaving` fades them instead.
            if (Leaving()) return;
            Music(t); Sounds(t);
            _lastT = t;
        } else {
            // The frame count sets the time: with `_from` at 10 and 24 Fps, frame 12 is 10.5 s.
            double t = _from + _frame / (double)_film.Fps;
            _frame++;
            // With named shots, the clock jumps straight to the next capture instead of stepping
            // through every frame, and the frame count is reset so stepping resumes from there.
            if (_shotDir != null && _captures.Count > 0 && _shotIds.Count > 0) {
                t = _captures.Peek().At;
                _frame = (int)Math.Round((t - _from) * _film.Fps);
            }
            // The 1e-6 tolerance keeps rounding in the frame time from stepping past a capture,
            // and `t` snaps to the capture's exact time.
            if (_shotDir != null && _captures.Count > 0 && t >= _captures.Peek().At - 1e-6) {
                var capture = _captures.Dequeue();
                t = capture.At;
                _saving = capture;
            }
            // Reads as (quit time set and reached) or past the film's end.
            if (_quitAt > 0 && t >= _quitAt || t > _film.Length) { GetTree().Quit(); return; }
            Play(t);
            Music(t); Sounds(t);
            _lastT = t;
        }
    }

    void Play(double t)
    {
        int index = _film.ShotAt(t);
        FilmShot shot = _film.Shots[index], before = index > 0 ? _film.Shots[index - 1] : null;
        // `into` is the time since the shot began and `until` the time left in it.
        double into = t - shot.Start, until = shot.End - t;
        // The fraction through the shot, guarded against zero length: a 4 s shot from 10 s gives
        // 0.25 at 11 s.
        float u = (float)Math.Clamp(into / Math.Max(1e-6, shot.Duration), 0, 1);
        Vector2 view = GetViewport().GetVisibleRect().Size;

        // A shot that names `Under` is drawn over that shot's world; `we` and `holdAt` then refer
        // to the world, not to the shot on top.
        FilmShot world = shot;
        float we = u;
        double holdAt = into;
        if (shot.Under != null
            && _film.Shots.FirstOrDefault(s => s.Id == shot.Under) is FilmShot under) {
            world = under;
            // With `Hold`, the world freezes that many seconds in (2 s of a 4 s world gives 0.5);
            // without it, the camera sits at the world's end pose while `holdAt` keeps running.
            we = shot.Hold is float held ? Mathf.Clamp((float)(held / under.Duration), 0, 1) : 1f;
            holdAt = shot.Hold is float held2 ? held2 : t - under.Start;
        } else if (shot.Space == "comp" && shot.Slide != null
            && into < 0.22 && before != null && before.Space != "comp") {
            // A comp has nothing of its own, so over its first moments it holds the
            // outgoing shot's world until the slide sets it apart.
            world = before;
            we = 1f;
            holdAt = before.Duration;
        }
        // The time that animation, weather and shake read; a held world stops at its held moment
        // rather than following the film clock.
        double k = shot.Hold != null && world != shot ? world.Start + holdAt : t;
        if (world != _lastWorld) {
            _fx.Settle();
            // Furniture follows the world, not the cut.
            if (_towers && (_lastWorld == null || _lastWorld.Furniture != world.Furniture))
                _stage.FilmFurniture(world.Furniture);
        }
        (string a, string b, float h) = Hour(world, we);
        // Under a floodlit grade the night is how many of the four banks have come on.
        int ons = 0;
        // An empty floods list means all four banks are already on; otherwise it counts the banks
        // whose time has passed, so floods [1, 3] at 2 s gives 1.
        if (world.Fx?.Floods is float[] fs) ons = fs.Length == 0 ? 4 : fs.Count(f => holdAt >= f);
        // The count replaces the eased lean, so one bank of four leans a quarter of the way to the
        // floodlit grade.
        if (b == "floodlit" && a != b && world.Fx?.Floods is { Length: > 0 }) h = ons / 4f;
        // The sun's level and pitch, held or eased across the shot.
        var (sunLevel, sunPitch) = (1f, 1f);
        // Two values hold the sun's level and pitch; four ease from the first pair to the second
        // across the world.
        if (world.Light is float[] fade && fade.Length >= 2)
            (sunLevel, sunPitch) = fade.Length < 4
                ? (fade[0], fade[1])
                : (Mathf.Lerp(fade[0], fade[2], we), Mathf.Lerp(fade[1], fade[3], we));
        // The sun's angle eases from the first listed pitch to the last; with none, it is left to
        // the stage.
        float? sunDeg = world.SunPitch is { Length: > 0 } pitch
            ? Mathf.Lerp(pitch[0], pitch[^1], we) : null;
        _stage.FilmLight(a, b, h, sunLevel, sunPitch, sunDeg);
        // A shot's own look overrides its world's, so an overlay shot can regrade what lies
        // beneath it; colours not given as three numbers become white.
        _stage.FilmSky((shot.Look ?? world.Look) is FilmLook alt ? new Hd2dStage.FilmTurn(
            alt.Stars, alt.Cover, alt.Sun, alt.Haze, Rgb(alt.Lift), Rgb(alt.Gain),
            alt.Sat, alt.Shade) : null);

        float strike = 0f; int bolt = -1;
        float[] strikes = world.Fx?.Lightning;
        if (strikes != null) {
            // Each strike brightens in phases: full for 0.07 s, 0.25 until 0.12 s, 0.85 until 0.2
            // s, then a decay to nothing by 0.7 s, so at 0.3 s it is about 0.35; the brightest
            // strike wins and its index becomes `bolt`.
            for (int i = 0; i < strikes.Length; i++) {
                float age = (float)(holdAt - strikes[i]);
                float x = age < 0 ? 0 : age < .07f ? 1 : age < .12f ? .25f
                    : age < .2f ? .85f : age < .7f ? .85f * Mathf.Exp(-(age - .2f) * 9) : 0f;
                if (x > strike) (strike, bolt) = (x, i);
            }
        }
        _stage.FilmFlash(strike * 0.55f);

        FilmWeather w = world.Weather;
        var mix = new WeatherMix(w?.Rain ?? 0, w?.Sun ?? 0, w?.Sand ?? 0, w?.Snow ?? 0);
        // Whether the water lies still is the shot's to say.
        _stage.FilmCalm = world.Calm;
        _stage.Animate(k, mix, w?.Cover ?? 0);
        _weather.Mix = mix; _weather.Time = k;  // the drops drift even where the world stands still

        // Time scaled by the world's rate; the cast, jolts, dust and effect times are keyed on it.
        double km = holdAt * world.Rate;
        bool straight = world.Space == "road";
        // The camera eases along its path; the eye is placed with `overTrack`, so it sits on the
        // higher of the ground and the clamped road position.
        float q = Ease(world.Ease, we);
        Vector3 eye = Along(world, world.Eye, q, eye: true);
        Vector3 at = Along(world, world.At, q);
        float shake = world.Shake;
        // Each jolt [time, size] adds shake that decays quickly after its time: size 1 adds about
        // 0.25 a tenth of a second later.
        if (world.Fx?.Jolts is { } jolts)
            foreach (float[] jolt in jolts)
                if (jolt.Length == 2 && km >= jolt[0])
                    shake += jolt[1] * Mathf.Exp(-(float)(km - jolt[0]) * 14f);
        if (shake > 0) {
            // Seeded from the animation time, so redrawing the same moment gives the same offset,
            // and the offset changes every thirtieth of a second.
            var noise = new RandomNumberGenerator { Seed = (ulong)(k * 30) };
            eye += new Vector3(noise.RandfRange(-1, 1), noise.RandfRange(-1, 1),
                noise.RandfRange(-1, 1)) * shake;
        }
        // No lens values give 36, one holds, and more ease from the first to the last.
        float lens = world.Lens.Length switch {
            <= 1 => world.Lens.Length == 1 ? world.Lens[0] : 36f,
            _ => Mathf.Lerp(world.Lens[0], world.Lens[^1], q) };
        // A shot's own blur overrides its world's; without at least two values, the defaults are
        // 0.55, 1 and 2.2.
        var blurs = shot.Blur ?? world.Blur;
        float bokeh = blurs is { Length: >= 2 } ? blurs[0] : 0.55f;
        float sway = blurs is { Length: >= 2 } ? blurs[1] : 1f;
        float reach = blurs is { Length: >= 3 } ? blurs[2] : 2.2f;
        // When an overlay follows its own under shot, or another overlay over the same world, and
        // that earlier shot set no blur, the reach grows from nothing over 0.22 s; at 0.11 s it is
        // half.
        if (shot.Under != null && before != null
            && (before.Id == shot.Under || before.Under == shot.Under) && before.Blur == null)
            reach *= Mathf.Clamp((float)(into / 0.22), 0, 1);
        // A sun held ahead turns with where the shot ends up looking.
        float? swing = world.SunTurn;
        // The sun's turn comes from the heading between eye and target at the shot's end, in
        // degrees, less 35, plus the given offset.
        if (world.SunAhead is float ahead) {
            Vector3 lead = Along(world, world.At, 1f) - Along(world, world.Eye, 1f, eye: true);
            swing = Mathf.RadToDeg(Mathf.Atan2(lead.X, lead.Z)) - 35f + ahead;
        }
        _stage.Film(eye, at, lens, view, straight, world.Roll, bokeh, sway,
            sunTurn: swing, radius: reach);
        Camera3D camera = _stage.FilmCamera;
        ArtMaterials.View(camera);
        Hd2dTerrain.Roar(world.Roar is float rr ? rr + holdAt : -100);
        // The cast is keyed on rate-scaled time and placed through closures bound to this world.
        _cast.Show(world.Cast, km, camera, _stage.DayTint, (a, c, up) => Place(world, a, c, up),
            (a, c, f) => Facing(world, a, c, f), k);

        var lamps = new List<(Vector3, float, Color, float)>();
        // A flame on an actor follows that actor's keyed spot, raised by its first value, with its
        // second as strength; a hidden actor gives no light.
        foreach (FilmActor actor in world.Cast)
            if (actor.Flame is { Length: 2 } f) {
                var (_, x, c, up, emote, _, _, _) = FilmCast.KeyAt(actor, km);
                if (emote != "hide")
                    lamps.Add((Place(world, x, c, up + f[0]), f[1], new Color("#ffa040"), 1f));
            }
        // Each lamp row is along, across, up, start level, end level, then an optional colour, a
        // last value defaulting to 1, and an optional switch-on time.
        if (world.Fx?.Lamps is { } beds)
            foreach (JsonElement[] l in beds) {
                float lamp = Mathf.Lerp(l[3].GetSingle(), l[4].GetSingle(), we);
                if (l.Length > 7) {
                    // With a switch-on time, the lamp stays dark until then, eases between its
                    // levels over the rest of the world, and fades in over 0.08 s: switched on at
                    // 2 s, at 2.04 s it is at half of its eased level.
                    float on = l[7].GetSingle(), dt = (float)(holdAt - on);
                    float hold = Mathf.Clamp(dt / Mathf.Max(.05f, (float)world.Duration - on), 0, 1);
                    lamp = dt < 0 ? 0 : Mathf.Lerp(l[3].GetSingle(), l[4].GetSingle(), hold)
                         * Mathf.Min(1, dt / 0.08f);
                }
                lamps.Add((Place(world, l[0].GetSingle(), l[1].GetSingle(), l[2].GetSingle()),
                    lamp, new Color(l.Length > 5 ? l[5].GetString() : "#ffa040"),
                    l.Length > 6 ? l[6].GetSingle() : 1f));
            }
        _sets.Lamps(lamps);
        // The spotlight's aim moves along its path as the world plays.
        Vector3? spot = world.Fx?.Beam is { Count: > 0 } beam ? Along(world, beam, we) : null;
        _sets.Beams(spot, k, camera);
        _fx.Floods(ons);
        _fx.Wave(k);
        _sets.Animate(k);
        _sets.ShowFor(world.Id);
        // The campfire burns only at the camp set in its night season.
        bool fire = world.Space == "camp" && world.Season == "night";
        // A column [along, across, start, end] grows from 0 to 1 between its two times and is 0
        // before it starts.
        if (world.Fx?.Column is { Length: 4 } column)
            _fx.Column(Place(world, column[0], column[1], 0),
                Mathf.Clamp((float)((holdAt - column[2]) / Math.Max(.01, column[3] - column[2])), 0, 1)
                    * (holdAt >= column[2] ? 1 : 0));
        else _fx.Column(Vector3.Zero, 0);

        Camera3D side = null;
        FilmSplit cut = world.Split;
        // A split view needs a three-number eye and target; its camera is then passed to the
        // streak and to the second fire.
        if (cut?.Eye is [_, _, _] && cut.At is [_, _, _]) {
            _split.Frame(Place(world, cut.Eye[0], cut.Eye[1], cut.Eye[2]),
                Place(world, cut.At[0], cut.At[1], cut.At[2]), cut.Lens, camera, view);
            side = _split.Camera;
        } else _split.Off();
        // The streak gets its progress between its two times, unclamped, or -1 when there is none.
        _fx.Streak(camera, world.Fx?.Streak is { Length: 2 } read
            ? (float)((holdAt - read[0]) / (read[1] - read[0])) : -1, split: side);
        _fx.Sparks(world.Fx?.Sparks is { Length: 3 } m
            ? Place(world, m[0], m[1], m[2]) : null);
        // The far fire is drawn only when the split view shows it.
        bool binocular = fire && side != null;
        _fx.Flames(fire ? Place(world, FilmSets.Fire.X, FilmSets.Fire.Z, 0.2f) : null,
            binocular ? Place(world, FilmSets.FarFire.X, FilmSets.FarFire.Z, 0.2f) : null);
        // Each puff of dust rises once, on the frame its time is crossed, so holding on a
        // shot never re-emits it.
        double was = _lastWorld == world ? (_lastT - world.Start) * world.Rate : -1;
        if (world.Fx?.Dust is { } dusts)
            foreach (float[] d in dusts)
                if (d.Length == 4 && km >= d[2] && was < d[2])
                    _fx.Dust(Place(world, d[0], d[1], 0), d[3], _stage.DayTint);
        Effects(world, km, was, holdAt, we, strike, bolt, camera);
        // The title comes from the leading digits of the shot id: `3a` gives 3, "First gate";
        // `025-study` gives 25, past the list, so no title.
        int part = shot.Id.TakeWhile(char.IsDigit).Aggregate(0, (a, ch) => a * 10 + ch - '0');
        _overlay.Show(shot, before, into, until, view,
            part < BeatTitles.Length ? BeatTitles[part] : "",
            (a, c, up) => { Vector3 p = Place(world, a, c, up);
                return camera.IsPositionBehind(p) ? null as Vector2?
                    : camera.UnprojectPosition(p); });
        // Updated last, so every change test above compares against the previous frame.
        _lastWorld = world;
    }

    /// <summary>
    /// `k` is the world's rate-scaled time and `before` its value on the previous frame, or -1 on
    /// entering the world.
    /// </summary>
    void Effects(FilmShot shot, double k, double before, double holdAt, float we,
        float strike, int bolt, Camera3D camera)
    {
        FilmFx fx = shot.Fx;
        var shafts = new List<(Vector3, float, float, float, bool)>();
        if (fx?.Shafts is { } rays)
            foreach (float[] r in rays)
                if (r.Length >= 7)
                    shafts.Add((Place(shot, r[0], r[1], r[2]), r[3], r[4],
                                Mathf.Lerp(r[5], r[6], we), r.Length > 7 && r[7] > .5f));
        _fx.Shafts(shafts, _stage.SunLight, camera);
        if (fx?.Bursts is { } bursts)
            foreach (JsonElement[] b in bursts) {
                float at = b[3].GetSingle();
                // A burst fires once, on the frame its time is crossed.
                if (k >= at && before < at)
                    _fx.Burst(Place(shot, b[0].GetSingle(), b[1].GetSingle(), b[2].GetSingle()),
                        b[4].GetString() ?? "", b.Length > 5 ? b[5].GetSingle() : 1f);
            }
        // A trail rises half a block above its walker unless it says otherwise, and
        // hides with it.
        var puffs = new List<(int, string, float, Vector3?)>();
        for (int i = 0; i < shot.Cast.Count; i++) {
            JsonElement[] b = shot.Cast[i].Trail;
            if (b == null || b.Length < 1) continue;
            var (_, x0, z0, up0, emote, _, _, _) = FilmCast.KeyAt(shot.Cast[i], k);
            // A trail row is effect name, along offset, up offset (default 0.5) and a last value
            // defaulting to 1; it is keyed by the walker's index in the cast.
            float ox = b.Length > 1 ? b[1].GetSingle() : 0, uo = b.Length > 2 ? b[2].GetSingle() : .5f;
            puffs.Add((i, b[0].GetString() ?? "", b.Length > 3 ? b[3].GetSingle() : 1f,
                emote == "hide" ? null : Place(shot, x0 + ox, z0, up0 + uo)));
        }
        // Streams key from 100, apart from the walkers' trails.
        if (fx?.Streams is { } plumes)
            for (int i = 0; i < plumes.Count; i++) {
                JsonElement[] p = plumes[i];
                puffs.Add((100 + i, p[3].GetString() ?? "", p.Length > 4 ? p[4].GetSingle() : 1f,
                    Place(shot, p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle())));
            }
        _fx.Streams(puffs);
        // A bolt is drawn only while a strike is lit; the seed differs for each strike, and the
        // flag is set in the brightest phases (0.8 and above).
        if (fx?.Bolt is [_, _, _, _] arc && bolt >= 0)
            _fx.Bolt(Place(shot, arc[0], arc[1], arc[2]), Place(shot, arc[0], arc[1], arc[3]),
                1301 + 7919 * bolt, strike >= 0.8f, camera);
        else _fx.Bolt(Vector3.Zero, Vector3.Down, 0, false, camera);
        if (fx?.Flashes is { Length: >= 7 } flash) {
            // The flash box runs from the midpoint of its bounds, with axes taken from its placed
            // edges, so it bends with the road; its third axis is made square to the first before
            // the basis is built.
            float mx = (flash[0] + flash[1]) / 2, my = (flash[2] + flash[3]) / 2,
                  mz = (flash[4] + flash[5]) / 2;
            Vector3 centre = Place(shot, mx, my, mz);
            Vector3 across = Place(shot, flash[1], my, mz) - Place(shot, flash[0], my, mz);
            Vector3 raise = Place(shot, mx, flash[3], mz) - Place(shot, mx, flash[2], mz);
            float depth = Mathf.Abs(Place(shot, mx, my, flash[5]).Y - Place(shot, mx, my, flash[4]).Y);
            Vector3 fx2 = across.Normalized(), uy = (raise - fx2 * raise.Dot(fx2)).Normalized();
            _fx.CrowdFlashes(new Transform3D(new Basis(fx2, uy.Cross(fx2), uy), centre),
                new Vector3(across.Length() / 2, depth / 2, raise.Length() / 2), flash[6],
                flash.Length > 7 ? flash[7] : 0.9f);
        } else _fx.CrowdFlashes(null, Vector3.Zero, 0, 0);
        if (fx?.Rainbow is [_, _, _, _, _, _] bow) {
            // A rainbow [along, across, up, size, start, end] rises and falls as a sine over its
            // span: starting at 2 s and ending at 6 s, it is at full strength at 4 s.
            float age = Mathf.Clamp((float)((holdAt - bow[4]) / Math.Max(.01, bow[5] - bow[4])), 0, 1);
            _fx.Rainbow(Place(shot, bow[0], bow[1], bow[2]), bow[3],
                holdAt >= bow[4] ? Mathf.Sin(Mathf.Pi * age) : 0);
        }
        else _fx.Rainbow(Vector3.Zero, 1, 0);
    }

    static Vector3 Rgb(float[] c) => c is { Length: 3 }
        ? new Vector3(c[0], c[1], c[2]) : Vector3.One;

    /// <summary>
    /// The grade a shot starts from, the grade it leans to, and how far it leans, read off
    /// its <c>hour:[a, b, u, v]</c> and eased from <c>u</c> to <c>v</c> across the shot.
    /// </summary>
    static (string, string, float) Hour(FilmShot s, float u)
    {
        JsonElement[] hour = s.Hour;
        // Without an hour, the shot stays at day with no lean.
        if (hour is not { Length: > 0 }) return ("day", "day", 0f);
        string grade = hour[0].GetString() ?? "day";
        // A missing second grade falls back to the first, and a missing end value holds the start
        // value.
        string night = hour.Length > 1 ? hour[1].GetString() ?? grade : grade;
        float from = hour.Length > 2 ? hour[2].GetSingle() : 0, to = hour.Length > 3 ? hour[3].GetSingle() : from;
        return (grade, night, Mathf.Lerp(from, to, u));
    }

    /// <summary>
    /// Unknown or missing names ease smoothly; at 0.5, `in` gives 0.25, `out` 0.75, and `hold`
    /// keeps the start pose.
    /// </summary>
    static float Ease(string ease, float u) => ease switch {
        "linear" => u, "in" => u * u, "out" => 1 - (1 - u) * (1 - u),
        "hold" => 0f, _ => u * u * (3 - 2 * u) };

    /// <summary>Where a run of author-space control points has the shot at fraction <c>e</c>.</summary>
    Vector3 Along(FilmShot s, List<float[]> path, float e, bool eye = false)
    {
        // An empty path looks from above the bedroom in a comp, and from the origin otherwise.
        if (path.Count == 0)
            return s.Space == "comp" ? FilmSets.Origin("bedroom") + new Vector3(0, 2, 2) : Vector3.Zero;
        if (path.Count == 1)
            return Place(s, path[0][0], path[0][1], path[0].Length > 2 ? path[0][2] : 0, eye);
        // Control points share the fraction evenly: with three points, 0.75 gives 1.5, halfway
        // from the second point to the third; the clamp keeps 1.0 on the last segment.
        float f = e * (path.Count - 1);
        int i = Math.Min((int)f, path.Count - 2);
        float[] a = path[i], b = path[i + 1];
        return Place(s, Mathf.Lerp(a[0], b[0], f - i), Mathf.Lerp(a[1], b[1], f - i),
                     Mathf.Lerp(a.Length > 2 ? a[2] : 0f, b.Length > 2 ? b[2] : 0f, f - i), eye);
    }

    /// <summary>
    /// The one place a shot's author coordinate becomes a world point, wherever it is
    /// filmed. A shot held on its own set puts the set at its own origin — author x along,
    /// z across, <c>up</c> the height. Every other shot rides the graded road and is pinned
    /// to the ground at that spot; <c>up</c> is summed onto the ground once, here.
    /// <c>overTrack</c> reads the higher of the ground there and the road beside it.
    /// </summary>
    Vector3 Place(FilmShot s, float along, float across, float up,
                  bool overTrack = false)
    {
        // Set and comp shots skip the ground entirely, so `up` there is a height above the set's
        // origin.
        if (FilmSets.IsSet(s.Space))
            return FilmSets.Origin(s.Space, s.Season) + new Vector3(along, up, across);
        if (s.Space == "comp")
            return FilmSets.Origin("bedroom") + new Vector3(along, up, across);
        // Author units to map metres.
        float ma = along * 10f * (1f / 24f), mc = across;
        // A flat shot stands every point on the ground under its first look-at point.
        if (s.Flat && s.At.Count > 0)
            return Hd2dCurve.Warp(new(ma, _stage.Ground(s.At[0][0] * 10f * (1f / 24f),
                s.At[0][1]) + up, mc));
        float g = _stage.Ground(ma, mc);
        // The second reading clamps across to 0–11, and the higher of the two readings is taken.
        if (overTrack) g = Mathf.Max(g, _stage.Ground(ma, Mathf.Clamp(mc, 0, 11)));
        return Hd2dCurve.Warp(new Vector3(ma, g + up, mc));
    }

    /// <summary>The outward facing at a point, for a painted set piece to be set on.</summary>
    Vector3 Facing(FilmShot s, float along, float across, float face)
    {
        // 0 degrees faces along +x; away from the road, the facing is returned as is.
        float r = Mathf.DegToRad(face);
        var flat = new Vector3(Mathf.Cos(r), 0, Mathf.Sin(r));
        if (s.Space != "road") return flat;
        float ma = along * 10f * (1f / 24f), mc = across;
        var p = new Vector3(ma, 0, mc);
        // On the road, a half-metre step is warped through the curve, so the facing bends with the
        // track; height is dropped before normalising.
        Vector3 f = Hd2dCurve.Warp(p + flat * 0.5f) - Hd2dCurve.Warp(p);
        f.Y = 0;
        return f.Normalized();
    }

    /// <summary>Four towers along the last stretch, each from its base to where it aims.</summary>
    List<(Vector3, Vector3)> Towers()
    {
        TrackGeometry g = _geometry;
        // The towers stand between the start positions of the segments on either side of the last
        // one.
        int end = g.Course.Segments.Length - 1;
        float x0 = g.StartX[end - 1] / 10f, x1 = g.StartX[end + 1] / 10f;
        var none = new FilmShot();
        var towers = new List<(Vector3, Vector3)>();
        // Each tower's base sits at across -26 and one below the ground, and it aims at the ground
        // at across 6.
        foreach (float f in new[] { .1f, .35f, .62f, .86f }) {
            float x = Mathf.Lerp(x0, x1, f);
            towers.Add((Place(none, x, -26, -1), Place(none, x, 6, 0)));
        }
        return towers;
    }

    void Music(double t)
    {
        if (_music.Count == 0 || _film.Music == null) return;
        for (int i = 0; i < _music.Count; i++) {
            double?[] p = _film.Music.Parts[i];
            // A part [from, into, to] plays from film time `from`, starting `into` seconds into
            // the track, until track time `to`: [30, 12, 40] sounds from 30 s to 58 s.
            double from = p[0] ?? 0, into = p[1] ?? 0, to = p.Length > 2 && p[2] != null
                ? p[2].Value : double.MaxValue;
            bool on = t >= from && t < from + (to - into);
            AudioStreamPlayer player = _music[i];
            // Starting late seeks into the track, so the part stays in step; outside its window,
            // it is stopped.
            if (on && !player.Playing && (!InGame || !_partsPlayed.Contains(i))) {
                player.Play((float)(into + (t - from)));
                if (InGame) _partsPlayed.Add(i);
            } else if (!on && player.Playing) player.Stop();
        }
    }

    void Sounds(double t)
    {
        if (_voices.Count == 0) return;
        // On the first call, a jump back, or a still-mode leap of over 0.25 s, every voice stops
        // and cues strictly before now are skipped, so nothing missed is played late.
        if (_lastT < 0 || t < _lastT - 1e-6 || (!InGame && t - _lastT > 0.25)) {
            foreach (var v in _voices) v.Stop();
            _ending.Clear();
            _cue = 0;
            while (_cue < _cues.Count && _cues[_cue].At < t - 1e-6) _cue++;
        }
        while (_cue < _cues.Count && _cues[_cue].At <= t + 1e-6)
        {
            FilmCue c = _cues[_cue++];
            AudioStream s = Sound(c.File);
            if (s == null) continue;
            // Takes a free voice, otherwise the one that has played longest in real time, since
            // position divided by pitch gives seconds elapsed.
            AudioStreamPlayer v = _voices.FirstOrDefault(p => !p.Playing)
                ?? _voices.OrderByDescending(p => p.GetPlaybackPosition() / Math.Max(.01f, p.PitchScale)).First();
            v.Stream = s; v.Bus = c.File.StartsWith("audio/cries/", StringComparison.Ordinal) ? "Cries" : "Sfx";
            // Seeks by the time since the cue, so a cue crossed between frames joins mid-sound.
            v.VolumeDb = c.Db; v.PitchScale = c.Rate; v.Play((float)((t - c.At) * c.Rate));
            if (c.Length > 0) _ending[v] = (c.At + c.Length, c.Db);
            else _ending.Remove(v);
        }
        foreach (var (v, (end, db)) in _ending.ToList())
        {
            if (t >= end || !v.Playing) { v.Stop(); _ending.Remove(v); }
            else if (end - t < FadeOut) v.VolumeDb = db + Mathf.LinearToDb((float)Math.Max((end - t) / FadeOut, .001));
        }
    }

    AudioStream Sound(string file)
    {
        if (_sounds.TryGetValue(file, out AudioStream s)) return s;
        string path = "res://content/" + file + ".ogg";
        return _sounds[file] = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
    }

    // --- A run from the menu ---------------------------------------------------------

    /// <summary>The titles of the film's parts, by the number a shot's id starts with.</summary>
    static readonly string[] BeatTitles = { "",
        "Dawn", "Out the door", "First gate", "Get up", "Training",
        "Across Kanto", "Night before", "Indigo Finals", "Tail Flame", "Photo finish", "Logo"
    };

    /// <summary>
    /// Any launch mode other than `None` counts as in game.
    /// </summary>
    bool InGame => _launch != FilmLaunch.From.None;
    readonly List<double> _warmAt = new();
    readonly Queue<double> _presses = new();

    void BuildSkip()
    {
        _skip = new FilmSkip { Cover = true };
        // Each shot is warmed once at its midpoint, then time 0 three times; `GameClock` returns
        // -1 for each.
        AddChild(_skip); _skip.Out += Finish;
        // Each shot is drawn once under the cover before the film starts, then its opening frame a few times.
        foreach (FilmShot s in _film.Shots) _warmAt.Add(s.Start + s.Duration * .5);
        _warmAt.AddRange(new[] { 0.0, 0.0, 0.0 });
    }

    /// <summary>-1 while the shots are being warmed, then the film's own clock.</summary>
    double GameClock(double delta)
    {
        if (_warm < _warmAt.Count) { _warmT = _warmAt[_warm++]; return -1; }
        // The frame after the last warm one uncovers the film and starts the clock; `_warm` keeps
        // counting, so this runs only once.
        if (_warm++ == _warmAt.Count) { _skip.Cover = false; _skip.Started = true;
            return _clock = _gameFrom; }
        // The film follows the music: well behind it, it jumps to it; well ahead, it runs
        // at half speed until the music catches up.
        double step = delta;
        if (_music.Count > 0 && _music[0].Playing && _film.Music is { } m) {
            double?[] p = m.Parts[0];
            // The heard track position: the playback position, plus the time since the last mix,
            // less the output latency.
            double truth = _music[0].GetPlaybackPosition()
                         + AudioServer.GetTimeSinceLastMix() - AudioServer.GetOutputLatency();
            // The film time that matches it; nothing is corrected within the first 0.25 s of the
            // track.
            double wanted = (p[0] ?? 0) + truth - (p[1] ?? 0);
            if (truth > .25 && wanted - _clock > Drift) step = wanted - _clock;
            else if (truth > .25 && _clock - wanted > Drift) step = delta * .5;
        }
        _clock += step;
        // Simulated presses fire in order as the clock passes their times.
        while (_presses.Count > 0 && _clock >= _presses.Peek())
            { _presses.Dequeue(); _skip.Press(); }
        return _clock;
    }

    readonly Dictionary<AudioStreamPlayer, float> _leaveDb = new();

    /// <summary>
    /// While the skip fades the film out, music and sounds fade with it from the levels
    /// they had when it began.
    /// </summary>
    bool Leaving()
    {
        if (!_skip.Leaving) return false;
        // Levels are captured once, when leaving begins, so each fade is measured from them and
        // does not compound.
        if (_leaveDb.Count == 0) {
            foreach (AudioStreamPlayer p in _music) _leaveDb[p] = p.VolumeDb;
            foreach (AudioStreamPlayer v in _voices) _leaveDb[v] = v.VolumeDb;
        }
        foreach ((AudioStreamPlayer p, float db) in _leaveDb)
            p.VolumeDb = db + Mathf.LinearToDb(Math.Max(.001f, _skip.Gain));
        return true;
    }

    void Finish()
    {
        // `Finish` runs only once, so the audio stops and the hand-off happens a single time.
        if (_done) return;
        _done = true;
        foreach (AudioStreamPlayer p in _music) p.Stop();
        foreach (AudioStreamPlayer v in _voices) v.Stop();
        FilmLaunch.Done(this, _launch, _lastPicture);
    }
}
