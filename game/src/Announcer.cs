using System.Linq;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The race commentary: plans calls from the committed bank (bank.json) and script
/// (lines.json) over the race that is running, and plays the clips back. Nothing here
/// changes the result: a missing folder or a missing clip just means no voice.
/// When the clock jumps (speed step, dropped frame, seeking), the backlog is skipped
/// instead of fast-forwarded.
/// </summary>
public partial class Announcer : Node
{
    private const string Folder = "res://content/audio/announcer/";
    /// <summary>Call priorities: from BigCall a call is kept at 2x playback; from CutsIn
    /// it cuts in over one that is speaking.</summary>
    private const int BigCall = 80, CutsIn = 90;
    /// <summary>Past its time by this long and a call is dropped.</summary>
    private const double Late = 0.6;
    /// <summary>How long a held-back call waits for the speaking one to finish.</summary>
    private const double Waits = 2.0;
    /// <summary>The Voice bus's level.</summary>
    public const float VoiceDb = -3f;

    private readonly RaceView _view;

    private string _language;
    private AnnouncerBank _bank;
    private readonly System.Collections.Generic.Dictionary<string, AudioStream> _streams = new();
    private AudioStreamPlayer _voice;
    private AnnouncerSubtitles _subs;
    private System.Collections.Generic.IReadOnlyList<AnnouncerCall> _plan =
        System.Array.Empty<AnnouncerCall>();
    private TorsaTec.Sim.RaceResult _result;
    private int _cursor;
    private double _lastTime = -1;
    private readonly System.Collections.Generic.Queue<string> _queue = new();
    private double _gap;
    private AnnouncerCall _speaking;
    /// <summary>The call last said: a reply is only kept at 2x when it answers this one.</summary>
    private AnnouncerCall _said;
    private AnnouncerCall _next;
    private double _nextWaited;

    /// <summary>The pre-race opening, planned once per start. _openLast is the start's
    /// clock last seen: below it, the start restarted.</summary>
    private RaceStart _openingFor;
    private System.Collections.Generic.IReadOnlyList<AnnouncerCall> _opening =
        System.Array.Empty<AnnouncerCall>();
    private int _openCursor;
    private double _openLast = -1;

    public Announcer(RaceView view)
    {
        _view = view;
    }

    public Announcer()
    {
        _view = null;
    }

    public override void _Ready()
    {
        _voice = new AudioStreamPlayer { Bus = "Voice" };
        _voice.Finished += OnClipDone;
        AddChild(_voice);
        AddChild(_subs = new AnnouncerSubtitles(_view));
        AudioSettings.Changed += OnSettings;
        Use(Voice);
    }

    public override void _ExitTree()
    {
        AudioSettings.Changed -= OnSettings;
    }

    private void OnSettings()
    {
        if (Voice != _language) Use(Voice);
        if (!ShowsSubtitles) _subs.Clear();
    }

    private void Use(string language)
    {
        Hush();
        _language = language;
        _bank = null;
        _result = null;
        // Cached streams belong to the old language's folder, so they are cleared along with the
        // bank and result; clearing _result forces a re-plan.
        _streams.Clear();
        if (language != null)
        {
            string lines = Read(Folder + language + "/lines.json");
            string bank = Read(Folder + language + "/bank.json");
            if (lines != null && bank != null)
                _bank = AnnouncerBank.Load(AnnouncerScript.Parse(lines), bank);
        }
        // The ducking and voice effects are switched off when no bank loaded, so music and effects
        // are never ducked for a silent voice.
        Sound(_bank != null);
    }

    private static string Read(string path)
    {
        return FileAccess.FileExists(path) ? FileAccess.GetFileAsString(path) : null;
    }

    /// <summary>
    /// The mix around the voice: the Voice bus with a slapback delay and a little reverb,
    /// music and effects ducked under it by compressors sidechained to the Voice bus, and
    /// a reverb on the effects bus while the voice is on.
    /// </summary>
    private static void Sound(bool on)
    {
        if (on) AudioDirector.EnsureBus("Voice", VoiceDb);

        int bus = AudioServer.GetBusIndex("Voice");
        if (bus >= 0)
        {
            // Checks only for the delay; the delay and reverb are added together, so one present
            // means both are, and calling Sound again adds no duplicates.
            if (Find<AudioEffectDelay>(bus) < 0)
            {
                // one quiet tap and no feedback: a slapback, not an echo
                AudioServer.AddBusEffect(bus, new AudioEffectDelay
                {
                    Dry = 1, Tap1Active = true, Tap1DelayMs = 280, Tap1LevelDb = -26f, Tap1Pan = -0.2f,
                    Tap2Active = false, FeedbackActive = false
                }, -1);

                AudioServer.AddBusEffect(bus, new AudioEffectReverb
                {
                    PredelayMsec = 30, PredelayFeedback = 0.1f, RoomSize = 0.45f,
                    Damping = 0.55f, Spread = 0.7f, Hipass = 0.2f, Dry = 1, Wet = 0.09f
                }, -1);
            }
        }

        Duck("Music", -24f, 2f, on);
        Duck("Sfx", -30f, 1.6f, on);

        int sfx = AudioServer.GetBusIndex("Sfx");
        if (sfx < 0) return;
        int reverb = Find<AudioEffectReverb>(sfx);
        if (reverb < 0)
        {
            AudioServer.AddBusEffect(sfx, new AudioEffectReverb
            {
                PredelayMsec = 30, PredelayFeedback = 0.1f, RoomSize = 0.45f,
                Damping = 0.55f, Spread = 0.7f, Hipass = 0.3f, Dry = 1, Wet = 0.05f
            }, -1);
            reverb = AudioServer.GetBusEffectCount(sfx) - 1;
        }
        AudioServer.SetBusEffectEnabled(sfx, reverb, on);
    }

    private static void Duck(string bus, float threshold, float ratio, bool on)
    {
        int b = AudioServer.GetBusIndex(bus);
        if (b < 0) return;
        int found = -1;
        for (int i = 0; i < AudioServer.GetBusEffectCount(b) && found < 0; i++)
            if (AudioServer.GetBusEffect(b, i) is AudioEffectCompressor c
                && c.Sidechain.ToString() == "Voice") found = i;
        if (found < 0)
        {
            // With no compressor and ducking off there is nothing to disable, so none is added.
            if (!on) return;
            // Gain 0: the compressor only ducks, it adds no makeup gain
            AudioServer.AddBusEffect(b, new AudioEffectCompressor
            {
                Sidechain = "Voice", Threshold = threshold, Ratio = ratio,
                AttackUs = 20000, ReleaseMs = 350, Gain = 0
            }, -1);
            found = AudioServer.GetBusEffectCount(b) - 1;
        }
        AudioServer.SetBusEffectEnabled(b, found, on);
    }

    private static int Find<T>(int bus) where T : AudioEffect
    {
        for (int i = 0; i < AudioServer.GetBusEffectCount(bus); i++)
            if (AudioServer.GetBusEffect(bus, i) is T) return i;
        return -1;
    }

    /// <summary>
    /// Subtitles on when asked for, off when switched off, and otherwise exactly when the
    /// voice speaks another language than the game's text.
    /// </summary>
    private bool ShowsSubtitles => AudioSettings.Subtitles switch
    {
        "off" => false,
        "on" => true,
        _ => _language != null && GameText.Language.Code != _language,
    };

    /// <summary>
    /// The voice in use: the command line's "--announcer" over the player's setting
    /// (AudioSettings.AnnouncerVoice); null when "off" or when no bank exists for it.
    /// </summary>
    public static string Voice
    {
        get
        {
            string asked = CommandLine ?? AudioSettings.AnnouncerVoice;
            // A name with no bank and lines on disk gives null, like "off".
            return asked != "off" && Languages.Contains(asked) ? asked : null;
        }
    }

    /// <summary>
    /// "--announcer LANG" among the user arguments (a bare "--announcer" means "ja"),
    /// read once.
    /// </summary>
    private static string _commandLine;
    private static bool _readArgs;
    private static string CommandLine
    {
        get
        {
            if (_readArgs) return _commandLine;
            _readArgs = true;
            string[] a = OS.GetCmdlineUserArgs();
            int i = System.Array.IndexOf(a, "--announcer");
            // A following argument starting with "--" is another option, not a language, so a bare
            // flag there falls back to "ja".
            if (i >= 0) _commandLine = i + 1 < a.Length && !a[i + 1].StartsWith("--", System.StringComparison.Ordinal) ? a[i + 1] : "ja";
            return _commandLine;
        }
    }

    /// <summary>--announcer-plan: print each planned call.</summary>
    private static bool PrintsPlan =>
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--announcer-plan") >= 0;

    /// <summary>--occasion KIND: the occasion the opening is called for when the race
    /// has no handover naming one.</summary>
    private static string OccasionArg
    {
        get
        {
            string[] a = OS.GetCmdlineUserArgs();
            int i = System.Array.IndexOf(a, "--occasion");
            return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
        }
    }

    /// <summary>
    /// The languages with both a bank and lines on disk, sorted; in the browser only
    /// when the web export offers the voice.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Languages =>
        _languages ??= (DirAccess.DirExistsAbsolute(Folder) && (!GameSettings.InBrowser || WebAnnouncer.Offered)
                ? DirAccess.GetDirectoriesAt(Folder)
                : System.Array.Empty<string>())
            .Where(l => FileAccess.FileExists(Folder + l + "/bank.json")
                && FileAccess.FileExists(Folder + l + "/lines.json"))
            .OrderBy(l => l).ToList();
    private static System.Collections.Generic.IReadOnlyList<string> _languages;

    /// <summary>
    /// One race's plan, made from its result and seed, ordered by when the calls speak.
    /// </summary>
    private void Plan(double time)
    {
        _result = _view.Result;
        _plan = AnnouncerPlan.Make(_result, _bank, _view.Yours, _result.Setup.Seed);
        _lastTime = -1;               // treated as a seek: no backlog fires
        Hush();
        Skip(time);
        if (GameSettings.InBrowser) Fetch();
        if (PrintsPlan && _result.Placings.Length > 1)
            GD.Print($"announcer race: won at {_result.WinnerTime.ToDouble():0.00} by "
                + $"{_result.FinishTimes[_result.Placings[1]].ToDouble() - _result.WinnerTime.ToDouble():0.000} s");
        if (PrintsPlan)
            foreach (var c in _plan)
                GD.Print($"announcer {c.Start,7:0.00} {c.Seconds,5:0.00} {c.Who,-3} {c.Tier,-8} {c.Call,-15} "
                    + $"{Subtitle(c)} ({c.Why})");
    }

    /// <summary>In the browser, every clip the opening and the race could speak is
    /// requested up front.</summary>
    private void Fetch()
    {
        _streams.Clear();
        // The maximum end time asks for every opening call that could ever be planned, not only
        // those that fit before this start's countdown.
        var shortlist = AnnouncerPlan.Opening(_result, _bank, _view.Handover?.Occasion ?? OccasionArg,
                double.MaxValue, _result.Setup.Seed)
            .Concat(_plan).SelectMany(c => c.Clips);
        WebAnnouncer.Want(_language, shortlist);
    }

    /// <summary>
    /// Each frame: re-plan on a new race or a seek back, skip the backlog on a jump, then
    /// speak the calls whose time has come.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_bank == null || _view?.Result == null) return;

        double time = _view.Time;
        // A different result object means a new race; the clock going back by more than the 1e-6
        // slack means a seek back, and both re-plan from scratch.
        if (!ReferenceEquals(_view.Result, _result) || time < _lastTime - 1e-6) Plan(time);

        // The jump test needs the previous time before _lastTime is overwritten; Plan has just set
        // it to -1, so a fresh plan never fires a backlog.
        bool jumped = AudioCatchUp.IsJump(_lastTime, time, delta, _view.PlaybackSpeed);
        _lastTime = time;
        if (jumped) { Hush(); Skip(time); }

        _voice.StreamPaused = _view.Paused;
        _subs.Paused = _view.Paused;
        // Pausing freezes the clip in place instead of stopping it, so the call resumes where it
        // was; in attract mode nothing new is said.
        if (_view.Paused || _view.Attract) return;

        // the gap between consecutive clips of one call
        if (_speaking != null && !_voice.Playing && _queue.Count > 0)
        {
            _gap -= delta;
            if (_gap <= 0) PlayNext();
        }

        // before the start, the opening plays
        if (_view.Holding) { Opening(); return; }

        // while a cutaway plays, no new calls
        if (_view.Cutaway?.Playing ?? false) return;

        float speed = _view.PlaybackSpeed;
        // 2x plays the big calls and the replies to what was just said; 4x and up only
        // the calls of priority 100
        while (_cursor < _plan.Count && _plan[_cursor].Start <= time)
        {
            AnnouncerCall c = _plan[_cursor++];
            // A call whose time passed more than Late (0.6 s) ago is dropped, not played late.
            // With the race clock at 12.0, a call due at 11.3 is skipped and one due at 11.5 still
            // speaks.
            if (time - c.Start > Late) continue;
            // Cursor has already advanced, so a call filtered out here is gone for good even if
            // the speed drops back later.
            if (speed >= 4 && c.Priority < 100) continue;
            if (speed >= 2 && c.Priority < BigCall && !At2x(c)) continue;
            // A call with any clip not yet loaded is skipped rather than spoken in part; in the
            // browser this covers clips still downloading.
            if (!Ready(c)) continue;
            if (_speaking != null && c.Priority < CutsIn)
            {
                // held back for the speaking call, the highest-priority one that starts
                // after it ends
                if (c.Start >= _speaking.End - 1e-6
                    && (_next == null || c.Priority > _next.Priority)) { _next = c; _nextWaited = 0; }
                continue;
            }
            Say(c);
        }

        // the held-back call speaks once the voice is free, or is dropped after Waits
        if (_next != null)
        {
            if (_speaking == null)
            {
                AnnouncerCall n = _next;
                _next = null;
                Say(n);
            }
            else if ((_nextWaited += delta) > Waits) _next = null;
        }
    }

    /// <summary>The pre-race opening, timed off the start's own clock with a cursor of
    /// its own; the countdown cuts it off.</summary>
    private void Opening()
    {
        RaceStart s = _view.Start;
        if (s == null || !s.Visible || _result == null) return;
        double t = s.Clock;
        // The opening re-plans for a new start object, or when the start's own clock goes back,
        // meaning the start restarted.
        if (!ReferenceEquals(s, _openingFor) || t < _openLast - 1e-6)
        {
            // the occasion: the handover's when there is one, the command line's otherwise
            _openingFor = s;
            _opening = AnnouncerPlan.Opening(_result, _bank,
                _view.Handover?.Occasion ?? OccasionArg,
                System.Math.Min(s.CryAt, s.CountFrom) - 0.1, _result.Setup.Seed);
            _openCursor = 0;
            if (PrintsPlan)
                foreach (var c in _opening)
                    GD.Print($"announcer start {c.Start,5:0.00} {c.Seconds,5:0.00} {c.Who,-3} {c.Tier,-8} {c.Call,-15} "
                        + $"{Subtitle(c)} ({c.Why})");
        }
        _openLast = t;

        // the countdown ends the opening: a call still speaking is cut
        if (t >= s.CountFrom - 0.05)
        {
            // Only a call from the opening is cut; a race call speaking at this point is left
            // alone.
            if (_speaking != null && _opening.Contains(_speaking)) Hush();
            _openCursor = _opening.Count;
        }
        else
            while (_openCursor < _opening.Count && _opening[_openCursor].Start <= t)
            {
                AnnouncerCall c = _opening[_openCursor++];
                if (t - c.Start > Late) continue;
                if (Ready(c)) Say(c);
            }
    }

    /// <summary>Kept at 2x: the big move, and a chat call that replies to the call last
    /// said.</summary>
    private bool At2x(AnnouncerCall call) => call.Call is "big-move"
        || (call.Call is "win-chat" or "win-chat-closer" or "win-chat-front" or "photo-chat" or "big-move-chat" or "from-last-chat"
            && _said != null && call.Why == "a reply to " + _said.Call);

    /// <summary>Moves the cursor past every call that starts more than Late before
    /// `time`.</summary>
    private void Skip(double time)
    {
        // Restarts from zero so a seek back can reach calls before the old cursor; calls within
        // Late of `time` stay eligible.
        _cursor = 0;
        while (_cursor < _plan.Count && _plan[_cursor].Start < time - Late) _cursor++;
    }

    private void Hush()
    {
        _next = null;
        // Clearing _said means no chat call can count as a reply to a call the player never
        // finished hearing.
        _said = null;
        _queue.Clear();
        _voice?.Stop();
        _speaking = null;
        _subs?.Clear();
    }

    /// <summary>
    /// Speak one call's clips at its tier's level, with its subtitle when subtitles are
    /// shown.
    /// </summary>
    private void Say(AnnouncerCall call)
    {
        // A new call replaces whatever was speaking and any held-back call; _said is set before
        // playing so replies at 2x are judged against this one.
        _next = null;
        _said = call;
        _queue.Clear();
        _voice.Stop();
        foreach (string clip in call.Clips) _queue.Enqueue(clip);
        _speaking = call;
        AnnouncerScript.Tier tier = _bank.Script.TierOf(call.Call);
        // Tier gain is applied per call on the player, on top of the Voice bus level.
        _voice.VolumeDb = (float)tier.Gain;
        if (ShowsSubtitles && Subtitle(call) is { } text)
            _subs.Say(call.Who, call.Tier, text, GameText.Get("announcer.who." + call.Who));
        else _subs.Clear();
        PlayNext();
    }

    private void PlayNext()
    {
        // Clips with no stream are skipped; if none of the rest play, the call ends at once
        // through Quiet.
        while (_queue.Count > 0)
        {
            string clip = _queue.Dequeue();
            if (Stream(clip) is { } s) { _voice.Stream = s; _voice.Play(); return; }
        }
        Quiet();
    }

    private void OnClipDone()
    {
        // The last clip ended the call; otherwise PlayNext runs from _Process once _gap has
        // elapsed.
        if (_queue.Count == 0) { Quiet(); return; }
        // With no speaking call the gap falls back to 0.2 s.
        _gap = _speaking != null ? _bank.Script.TierOf(_speaking.Call).Gap : 0.2;
    }

    private void Quiet()
    {
        _speaking = null;
        _subs.Done();
    }

    private bool Ready(AnnouncerCall call) => call.Clips.All(c => Stream(c) != null);

    /// <summary>
    /// The clip's stream, cached: a download in the browser (WebAnnouncer), a bundled
    /// .ogg otherwise; null when there is none.
    /// </summary>
    private AudioStream Stream(string clip)
    {
        // A miss outside the browser is cached as null too, so a missing .ogg is checked only once
        // per language.
        if (_streams.TryGetValue(clip, out var s)) return s;

        if (GameSettings.InBrowser)
        {
            AudioStream fetched = WebAnnouncer.Load(_language, clip);
            // A browser miss is not cached, so a download still in progress is asked for again on
            // the next frame.
            return fetched == null ? null : _streams[clip] = fetched;
        }

        string path = $"{Folder}{_language}/{clip}.ogg";
        return _streams[clip] = FileAccess.FileExists(path)
            ? AudioStreamOggVorbis.LoadFromFile(path)
            : null;
    }

    /// <summary>
    /// The caption for a call: the script's own words for it, with {a} and {b} the named
    /// racers, {c} the course, {m} the move and {g} the signature.
    /// </summary>
    private string Subtitle(AnnouncerCall call)
    {
        string text = _bank == null || _result == null ? null
            : GameText.Find(_bank.Script.SubtitleKey(call.Call, call.Line));
        if (text == null) return null;
        text = text.Replace("{a}", Fill(0)).Replace("{b}", Fill(1)).Replace("{c}", GameText.Name(_result.Course));
        ContentPack content = _view.Pack;
        if (call.Move != null)
        {
            MoveInfo m = content.Moves.FirstOrDefault(m => m.Key == call.Move);
            text = text.Replace("{m}", m != null ? GameText.Name(m) : call.Move);
        }
        if (call.Signature != null)
        {
            SignatureInfo s = content.Signatures.Concat(content.TypeSignatures)
                .FirstOrDefault(s => s.Key == call.Signature);
            text = text.Replace("{g}", s != null ? GameText.Name(s) : call.Signature);
        }
        return text;

        string Fill(int k)
        {
            // A racer index missing or out of range fills the placeholder with an empty name
            // instead of failing.
            if (k >= call.Racers.Count || call.Racers[k] < 0 || call.Racers[k] >= _result.Racers.Length)
                return "";
            return GameText.Name(_result.Racers[call.Racers[k]].Species);
        }
    }
}
