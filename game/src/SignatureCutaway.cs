using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// A signature move's showcase, played over the race: the first time a move lands it gets the
/// full piece where there is a scene for it, and otherwise a cut-in band with the racer's face and
/// the move's name. It runs on the race clock — the race holds still under the full piece and
/// slows under the cut-in.
public partial class SignatureCutaway : CanvasLayer
{
    private readonly RaceView _view;

    /// <summary>How much of a signature the player sees: the whole piece, the cut-in, or none.</summary>
    public enum Cutaways { Full, Short, Off }

    private const string SettingsPath = "user://settings.cfg";

    private static Cutaways? _level;

    public static bool SharedClock;

    public const float FullSeconds = 3.4f;
    public const float ShortSeconds = 1.7f;
    private const float FadeBack = 0.15f;
    private const double ShortRate = 0.2;
    private const float FullDuck = 0.25f;
    private const float ShortDuck = 0.4f;

    private const int CutInTexel = 5;
    private const float CutInShout = 0.62f;
    private const float Tilt = 0.13f;
    private const int BandHeight = 50;

    private const float CloseFlashTo = 0.14f;
    private const float CutFlashTo = 1.1f;
    private const float GlintFrom = 2f;

    private static readonly string[] DuckedBuses = ["Music", "Sfx", "Cries"];
    private static readonly Color Gold = SignatureArt.Rgb(250, 214, 96);

    /// <summary>Read once and kept: one named on the command line, or else the player's choice
    /// from settings.</summary>
    public static Cutaways Level
    {
        get
        {
            if (_level is { } chosen) return chosen;
            var arguments = OS.GetCmdlineUserArgs();
            int at = Array.IndexOf(arguments, "--cutaways");
            if (at >= 0 && at + 1 < arguments.Length && Enum.TryParse(arguments[at + 1], true, out Cutaways named))
                return (_level = named).Value;
            var ini = new ConfigFile();
            string saved = ini.Load(SettingsPath) == Error.Ok ? (string)ini.GetValue("view", "cutaways", "") : "";
            return (_level = Enum.TryParse<Cutaways>(saved, out var mine) ? mine : Cutaways.Full).Value;
        }
    }

    /// <summary>Choosing in the menu saves it, the way the keyboard controls do.</summary>
    public static void SetLevel(Cutaways level)
    {
        _level = level;
        var ini = new ConfigFile();
        ini.Load(SettingsPath);
        ini.SetValue("view", "cutaways", level.ToString());
        ini.Save(SettingsPath);
    }

    private readonly List<Moment> _moments = [];
    private int _yours = -1;

    /// <summary>Set while the race wants no cutaway to start.</summary>
    public bool Quiet;

    private SubViewport? _canvas;
    private Sketch2D? _painter;
    private Sprite2D? _show;
    private Vector2I _cells;
    private ColorRect? _dim;
    private ColorRect? _flash;
    private Sketch? _ui;
    private Sketch? _name;
    private Sketch? _glint;

    private Moment? _on;
    private bool _full;
    private double _age;
    /// <summary>Skips the first frame's tick, so nothing moves before its first paint.</summary>
    private bool _fresh;
    private int _cue;
    private (float At, AudioStream? Sound, float Gain, bool Cry)[] _cues = [];
    private readonly List<AudioStreamPlayer> _voices = [];
    private float[]? _ducked;
    private Vector2I _cutInCells = new(-1, -1);
    private Texture2D? _strip;
    private string _stripType = "";
    private SignatureArt.Embers? _cutInEmbers;
    private SignatureArt.Streaks? _cutInStreaks;

    private CutawayScene? _scene;
    private (object? Racer, string? Skill) _sceneFor;
    private Texture2D? _calm;
    private Texture2D? _shout;
    private Texture2D? _shoutWhite;
    private (float At, AudioStream? Sound, float Gain, bool Cry)[]? _stageCues;
    private (float At, AudioStream? Sound, float Gain, bool Cry)[]? _cutInCues;
    private CutawayScene? _bakedScene;
    private Vector2I _bakedFor = new(-1, -1);

    public SignatureCutaway(RaceView view) => _view = view;
    public SignatureCutaway() => _view = null!;

    public override void _Ready()
    {
        Layer = 13;
        Visible = false;
    }

    private void Build()
    {
        if (_canvas is not null) return;

        _dim = new ColorRect { Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_dim);

        _canvas = new SubViewport
        {
            TransparentBg = true,
            Disable3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest,
        };
        AddChild(_canvas);
        _painter = new Sketch2D();
        _canvas.AddChild(_painter);
        _show = new Sprite2D
        {
            Texture = _canvas.GetTexture(),
            Centered = false,
            RegionEnabled = true,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        AddChild(_show);

        _ui = new Sketch { MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest, Paint = DrawUi };
        _ui.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_ui);

        _name = new Sketch { MouseFilter = Control.MouseFilterEnum.Ignore, ClipChildren = CanvasItem.ClipChildrenMode.AndDraw };
        _ui.AddChild(_name);
        _glint = new Sketch { MouseFilter = Control.MouseFilterEnum.Ignore };
        _name.AddChild(_glint);

        _flash = new ColorRect { Color = new Color(1, 1, 1, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _flash.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_flash);

        for (int i = 0; i < 4; i++)
        {
            var player = new AudioStreamPlayer { Bus = Bus() };
            AddChild(player);
            _voices.Add(player);
        }
    }

    /// <summary>Reads a finished run for the signatures the player's racer landed in it and gets
    /// the first one ready. With cutaways off nothing is built.</summary>
    public void Setup(RaceResult r, ContentPack pack, int yours)
    {
        Stop();
        _moments.Clear();
        // In attract mode, cutaways play only when the view asks for them; a negative _yours turns
        // every later check off.
        _yours = _view.Attract && !_view.Cutaways ? -1 : yours;
        if (_yours < 0) return;
        bool level = Hud.SignatureLevelsShown(r.Setup);
        foreach (var e in r.Events)
            if (e.Racer == _yours && SignatureCutIns.Find(pack, e.Source) is { } move)
                _moments.Add(new Moment(e.Tick / 20.0, r.Racers[e.Racer], move,
                    level ? SignatureLevels.Clamp(r.Racers[e.Racer].Entry.SignatureLevel) : null));

        // Only the first moment is loaded ahead; the others are loaded by Start when they come up.
        if (_moments.Count > 0 && Level != Cutaways.Off)
            Prepare(_moments[0]);
    }

    /// <summary>Whether this racer's signatures get a cutaway.</summary>
    public bool Takes(int racer)
        => racer == _yours && _moments.Count > 0 && Level != Cutaways.Off;

    public bool Playing => _on is not null;

    /// <summary>Whether the moment now on is the full piece, which paints its own ground.</summary>
    public bool FullScene => _on is not null && _full;

    /// <summary>Gives back the race time to move on to, at the speed the sequence runs.</summary>
    public double Advance(double t, double step)
    {
        if (_on is not null)
        {
            // A moment stays on only while the race time sits between its beat and three seconds
            // past it; a seek backwards or far ahead ends it at once.
            if (t < _on.At - 1e-6 || t > _on.At + 3) Stop();
            else
            {
                // The full piece holds the race still until its last frame, then lets the race run
                // during the fade back so it is moving again as the flash clears.
                if (_full) return _age < FullSeconds ? t : t + step;

                // The cut-in slows the race to a crawl and eases it back up as the band leaves;
                // on a shared clock the race keeps its own pace.
                bool ride = SharedClock || _age >= ShortSeconds;
                // The rate eases from ShortRate up to 1 over the last 0.24 s of the cut-in; at
                // 1.46 s it is 0.2, and by 1.7 s it is full speed. Before 1.46 s the ease input is
                // negative, so the rate stays at 0.2.
                return t + step * (ride ? 1 : ShortRate + (1 - ShortRate) * SignatureArt.EaseIn((float)(_age - (ShortSeconds - 0.24)) / 0.24f));
            }
        }

        // A step that crosses a beat stops the race right on it, and the cutaway starts there.
        foreach (var moment in _moments)
            if (t < moment.At - 1e-6 && t + step >= moment.At - 1e-6 && step > 0
                && Level != Cutaways.Off && !Quiet)
            {
                Start(moment);
                // Returning the beat itself means the race stops exactly on it rather than
                // stepping past.
                return moment.At;
            }
        return t + step;
    }

    private void Start(Moment m)
    {
        Build();
        Prepare(m);
        _on = m;
        // The first time this move lands is its showcase — the long sequence; a repeat gets the cut-in.
        bool first = !_moments.Exists(o => o.Skill.Key == m.Skill.Key && o.At < m.At);
        // The full piece needs every condition here: Full level, a private clock, playback no
        // faster than double, the first landing and a scene for the move. Otherwise the cut-in
        // plays.
        _full = Level == Cutaways.Full && !SharedClock && _view.PlaybackSpeed <= 2f && first && HasStage(m);
        _age = 0;
        // The first _Process after Start skips its delta, so frame 0 is painted at age 0 before
        // anything moves.
        _fresh = true;
        _cue = 0;
        _cues = _full ? StageCues(m) : CutInCues(m);
        Size(GetViewport().GetVisibleRect().Size);
        // Baking happens after Size so the scene is baked for the current cell grid; BakeStage
        // skips the work when Prepare already baked it for the same scene and size.
        if (_full) BakeStage();
        // The canvas only renders while a cutaway is on; Stop disables it again.
        _canvas!.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        Visible = true;
        Show(0);
    }

    private void Stop()
    {
        _on = null;
        if (_painter is not null) _painter.Paint = null;
        Visible = false;
        if (_canvas is not null) _canvas.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        foreach (var voice in _voices) voice.Stop();
        Duck(1);
    }

    public override void _ExitTree() => Duck(1);

    public override void _Process(double delta)
    {
        if (_on is null) return;
        bool pause = _view.Paused;
        foreach (var voice in _voices) voice.StreamPaused = pause;
        if (!pause && !_fresh) _age += delta;
        _fresh = false;
        // The full piece outlives FullSeconds by FadeBack, so the closing flash can fade out over
        // the race.
        if (_age >= (_full ? FullSeconds + FadeBack : ShortSeconds)) { Stop(); return; }

        float t = (float)_age;
        while (_cue < _cues.Length && t >= _cues[_cue].At)
            Play(_cues[_cue++]);

        // The race's own sound ducks under the cutaway and comes back as it ends.
        float end = _full ? FullSeconds : ShortSeconds;
        // The duck fades in over the first 0.10 s and back out over the last FullDuck (0.25) s
        // before the end. For example, at t = 3.3 in the full piece, seen is (3.4 − 3.3) / 0.25 =
        // 0.4.
        float seen = Mathf.Min(Mathf.Min(1f, t / 0.10f), Mathf.Clamp((end - t) / FullDuck, 0, 1));
        // The level falls to FullDuck or ShortDuck of the original at full strength. For example,
        // with seen = 1 in the cut-in, k = 1 − 0.6 = 0.4.
        Duck(1 - (1 - (_full ? FullDuck : ShortDuck)) * seen);

        Show(t);
    }

    /// Lays out the frame at time t and repaints every layer.
    private void Show(float t)
    {
        if (_full) ShowStage(t);
        else ShowCutIn(t);
        _painter!.QueueRedraw();
        _ui!.QueueRedraw();
        _name!.QueueRedraw();
        _glint!.QueueRedraw();
    }

    // ── Sizing ──────────────────────────────────────────────────────────────────
    /// Sizes the canvas to the screen at four pixels a cell, with a margin of four cells.
    private void Size(Vector2 screen)
    {
        // At four pixels a cell, a 1920 × 1080 screen gives 480 × 270 cells, and the canvas is 484
        // × 274.
        var grid = new Vector2I(Mathf.CeilToInt(screen.X / 4f), Mathf.CeilToInt(screen.Y / 4f));
        var wanted = grid + new Vector2I(4, 4);
        if (_canvas!.Size != wanted) _canvas.Size = wanted;
        _cells = grid;
    }

    /// Shows the canvas `from` a given cell, enlarged by `texel` to cover the screen.
    private void ShowPixels(int texel, Vector2I from, Vector2 screen)
    {
        // The region is in canvas cells; scaling by the texel brings it back to screen pixels.
        // With a texel of 5 on 1920 × 1080, that is 384 × 216 cells.
        var cells = new Vector2I(Mathf.CeilToInt(screen.X / texel), Mathf.CeilToInt(screen.Y / texel));
        _show!.RegionRect = new Rect2(from, cells);
        _show.Scale = new Vector2(texel, texel);
    }

    /// Halves flashes for players who asked for less motion.
    private static float Flash(float k) => SpeedFx.Reduced ? k * 0.5f : k;

    // ── Sound ───────────────────────────────────────────────────────────────────
    private static AudioStream? Sound(string file)
    {
        string path = "res://content/audio/" + file + ".ogg";
        return ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
    }

    /// The cutaway's own bus, made once at the effects volume, so ducking the race leaves it loud.
    private static string Bus()
    {
        // The bus is created only once per run; later calls find it by name.
        if (AudioServer.GetBusIndex("Cutaway") >= 0) return "Cutaway";
        AudioServer.AddBus();
        int bus = AudioServer.BusCount - 1;
        AudioServer.SetBusName(bus, "Cutaway");
        AudioServer.SetBusSend(bus, "Master");
        int sfx = AudioServer.GetBusIndex("Sfx");
        // The cutaway bus starts at the current effects volume, or at 0 dB when there is no Sfx
        // bus.
        AudioServer.SetBusVolumeDb(bus, sfx >= 0 ? AudioServer.GetBusVolumeDb(sfx) : 0f);
        AudioSettings.Apply();
        return "Cutaway";
    }

    private void Play((float At, AudioStream? Sound, float Gain, bool Cry) cue)
    {
        if (cue.Sound is null) return;
        // With four voices all busy, the first one is cut off and reused.
        var voice = _voices.FirstOrDefault(v => !v.Playing) ?? _voices[0];
        voice.Stream = cue.Sound;
        int sfx = AudioServer.GetBusIndex("Sfx");
        int cries = AudioServer.GetBusIndex("Cries");
        // A cry plays on the cutaway bus, so it carries the gap between the cries and the effects.
        float offset = cue.Cry && sfx >= 0 && cries >= 0
            ? (_ducked?[2] ?? AudioServer.GetBusVolumeDb(cries)) - (_ducked?[1] ?? AudioServer.GetBusVolumeDb(sfx))
            : 0f;
        if (cue.Cry)
            offset += Mathf.LinearToDb(Math.Max(AudioSettings.CriesLevel / 100f, 0.0001f) / Math.Max(AudioSettings.EffectsLevel / 100f, 0.01f));
        voice.VolumeDb = Mathf.LinearToDb(cue.Gain) + offset;
        voice.Play();
    }

    /// Lowers the race's own buses to k of their level, remembering where they were; 1 puts them back.
    private void Duck(float k)
    {
        // With nothing ducked, a restore has nothing to do; this also keeps _ExitTree and repeated
        // Stop calls from reading the bus levels.
        if (k >= 1 && _ducked is null) return;
        // The levels are captured once, at the first duck, and each step is applied relative to
        // them; they are forgotten only on restore, so repeated ducking never compounds.
        _ducked ??= DuckedBuses.Select(name =>
        {
            int bus = AudioServer.GetBusIndex(name);
            return bus < 0 ? 0f : AudioServer.GetBusVolumeDb(bus);
        }).ToArray();
        for (int i = 0; i < DuckedBuses.Length; i++)
        {
            int bus = AudioServer.GetBusIndex(DuckedBuses[i]);
            if (bus >= 0)
                AudioServer.SetBusVolumeDb(bus, _ducked[i] + (k >= 1 ? 0f : Mathf.LinearToDb(k)));
        }
        if (k >= 1) _ducked = null;
    }

    // ── Words ───────────────────────────────────────────────────────────────────
    private void DrawUi(Sketch c)
    {
        if (_on is null) return;
        if (_full) DrawStageUi(c, (float)_age);
        else DrawCutInUi(c, (float)_age);
    }

    /// Sets the move's name on its own layer, with a bright glint sweeping across it as `glint`
    /// runs from 0 to 1.
    private void ShowName(string text, Vector2 at, int size, int outline, Color edge, float glint)
    {
        var font = UiTheme.Display;
        var extent = font.GetStringSize(text, HorizontalAlignment.Left, -1, size) + new Vector2(2 * outline + 8, outline);
        _name!.Position = at;
        _name.Size = extent;
        _name.Paint = c =>
        {
            var baseline = new Vector2(outline + 2, outline + font.GetAscent(size) * 0.86f);
            c.DrawStringOutline(font, baseline, text, HorizontalAlignment.Left, -1, size, outline * 2, edge);
            c.DrawString(font, baseline, text, HorizontalAlignment.Left, -1, size, Colors.White);
        };
        _glint!.Size = extent;
        _glint.Paint = c =>
        {
            if (glint <= 0 || glint >= 1) return;
            float height = extent.Y;
            float width = Math.Max(60f, size * 0.45f);
            float x = Mathf.Lerp(-width - height * 0.4f, extent.X + width, glint);
            c.DrawColoredPolygon(new Vector2[]
            {
                new(x + height * 0.4f, 0), new(x + height * 0.4f + width, 0), new(x + width, height), new(x, height),
            }, new Color(1, 1, 1, 0.67f));
        };
    }

    private static void Label(CanvasItem c, string text, Vector2 at, int size, Color color, int outline = 0, Color edge = default)
    {
        var font = UiTheme.Label;
        var baseline = at + new Vector2(outline, outline + font.GetAscent(size) * 0.86f);
        if (outline > 0)
            c.DrawStringOutline(font, baseline, text, HorizontalAlignment.Left, -1, size, outline * 2, edge);
        c.DrawString(font, baseline, text, HorizontalAlignment.Left, -1, size, color);
    }

    /// Steps the font down, to no less than six tenths of it, until the text fits the room.
    private static int Fit(string text, int size, float room)
    {
        int fitted = size;
        // The font shrinks 4 points at a time and stops once it is at or below 60% of the size, so
        // the text may still be too wide when it ends.
        while (fitted > size * 0.6f && UiTheme.Display.GetStringSize(text, HorizontalAlignment.Left, -1, fitted).X > room)
            fitted -= 4;
        return fitted;
    }

    private static string Who(Moment m)
    {
        string who = GameText.Format("race.cutaway.signature", new KeywordArgs().Set("racer", GameText.Name(m.Racer.Species), Tone.Plain));
        return (m.Level is { } level ? who + " · " + SignatureLook.LevelText(level) : who).ToUpperInvariant();
    }

    private Color TypeColor => RacerNode.TypeColor(_on!.Skill.Type);

    private static PixelPen Pen(CanvasItem c) => new PixelPen(c, 1f, Vector2.Zero, false, null, default, null);

    private bool Fiery => _on!.Skill.Type == "fire";

    // ── Cut-in ──────────────────────────────────────────────────────────────────
    private void ShowCutIn(float t)
    {
        var screen = GetViewport().GetVisibleRect().Size;
        var cells = new Vector2I(Mathf.CeilToInt(screen.X / CutInTexel), Mathf.CeilToInt(screen.Y / CutInTexel));
        var tint = TypeColor;
        // The band gradient and its particles are rebuilt only when the move's type or the cell
        // grid changes.
        if (_stripType != _on!.Skill.Type || _cutInCells != cells)
        {
            var bake = new SignatureArt.Bake(1, BandHeight + 1);
            bake.Gradient(0, BandHeight + 1, Fiery
                ? new Color[] { SignatureArt.Rgb(255, 196, 90), tint, SignatureArt.Red, SignatureArt.Rgb(110, 26, 16) }
                : new Color[] { tint.Lightened(0.45f), tint, tint.Darkened(0.35f), tint.Darkened(0.65f) });
            _strip = bake.Texture();
            _stripType = _on.Skill.Type;
            _cutInCells = cells;
            var area = new Rect2(0, 0, cells.X, cells.Y);
            _cutInEmbers = new SignatureArt.Embers(30, area, 5, 30f, 60f, Fiery
                ? new Color[] { SignatureArt.Yellow, SignatureArt.Orange, Colors.White }
                : new Color[] { tint.Lightened(0.5f), Colors.White, tint.Lightened(0.2f) });
            _cutInStreaks = new SignatureArt.Streaks(70 * cells.X / 256, area, 7, 520f, Fiery
                ? new Color[] { SignatureArt.Rgb(255, 226, 150), SignatureArt.Rgb(255, 204, 120) }
                : new Color[] { tint.Lightened(0.6f), tint.Lightened(0.45f) }, 8f, 44f);
        }
        float leave = SignatureArt.EaseIn((t - 1.46f) / 0.24f);
        _dim!.Color = new Color(0, 0, 0, 0.5f * Mathf.Min(1f, t / 0.12f) * (1 - leave));
        _flash!.Color = new Color(1, 1, 1, 0);
        _show!.Visible = true;
        ShowPixels(CutInTexel, Vector2I.Zero, screen);
        _painter!.Paint = c => PaintCutIn(c, t, cells);
        PlaceCutInName(t, screen);
    }

    private static float BandTop(float x, float ox, float top) => top - Tilt * (x - ox);

    /// The band sweeps in from the left on a tilt, with the racer's face riding on it, and
    /// leaves to the right.
    private void PaintCutIn(CanvasItem c, float t, Vector2I cells)
    {
        var tint = TypeColor;
        var shade = tint.Darkened(0.7f);
        int w = cells.X;
        // The band sits 64 cells below the top of a 144-cell block that is centred on the screen.
        float top = (cells.Y - 144) / 2 + 64;
        float enter = SignatureArt.EaseOut(t / 0.16f);
        float leave = SignatureArt.EaseIn((t - 1.46f) / 0.24f);
        // The band's origin runs from −(w+60), fully off to the left, through 0 once it has
        // entered, to w+60 as it leaves.
        float ox = Mathf.Round((-w - 60) * (1 - enter) + (w + 60) * leave);

        float Edge(float x) => BandTop(x, ox, top);
        (float, float) Span(float y)
        {
            float mid = y + 0.5f;
            // Streaks are kept inside the sloped band: 5 cells below its top edge and 6 above its
            // bottom edge, turned into an x range through the tilt.
            return (Math.Max(ox - 80f, ox + (top + 5f - mid) / Tilt), Math.Min(ox + w + 80f, ox + (top + BandHeight - 6f - mid) / Tilt));
        }

        // The band is drawn in runs of columns that share a top edge.
        int from = Math.Max(0, (int)ox - 80);
        int to = Math.Min(w, (int)ox + w + 80);
        for (int x = from; x < to;)
        {
            float y = Mathf.Round(Edge(x));
            int run = 1;
            while (x + run < to && Mathf.Round(Edge(x + run)) == y) run++;
            c.DrawTextureRect(_strip!, new Rect2(x, y, run, BandHeight + 1), false);
            c.DrawRect(new Rect2(x, y, run, 2), Fiery ? SignatureArt.Rgb(255, 238, 176) : tint.Lightened(0.7f));
            c.DrawRect(new Rect2(x, y + BandHeight - 2, run, 3), shade);
            x += run;
        }
        _cutInStreaks!.Draw(c, t, Vector2.Zero, -1, Span);

        var pen = Pen(c);
        if (Fiery)
        {
            float rise = Mathf.Min(1f, t / 0.2f);
            float crest = Mathf.Clamp((t - 0.1f) / 0.25f, 0, 1);
            // Flames lick up under the band, and smaller ones along its top edge.
            for (int i = 0; i * 11 < w + 40; i++)
            {
                float x = ox - 30 + i * 11 + i * 7 % 5;
                SignatureArt.Tongue(pen, x, Edge(x) + BandHeight + 5, (12 + i * 37 % 21) * SignatureArt.Flicker(i, t, 0.28f) * rise,
                    15 + i * 3 % 6, -8f, 1.3f * Mathf.Sin((float)(SignatureArt.Step(t, 12f) + i)), null);
            }
            for (int i = 0; 90 + i * 27 < w; i++)
            {
                float x = ox + 90 + i * 27 + i % 2 * 9;
                SignatureArt.Tongue(pen, x, Edge(x) + 4, (6 + i * 5 % 6) * SignatureArt.Flicker(40 + i, t, 0.35f) * crest, 6f, -5f, 0f, null);
            }
        }
        _cutInEmbers!.Draw(c, t, Vector2.Zero, BandHeight);

        // The face card slides in on the band and shakes while the racer shouts.
        float px = ox + 22 + Mathf.Round(-30f * (1 - SignatureArt.EaseOut((t - 0.05f) / 0.16f)));
        bool shouting = t >= CutInShout;
        // The face jolts one cell up and down at 24 steps a second from the shout until 0.8 s.
        int shake = t >= CutInShout && t < 0.8f ? (SignatureArt.Step(t, 24f) % 2 == 1 ? 1 : -1) : 0;
        float py = Mathf.Floor(Edge(px + 20) + 25 - 21) + shake;
        c.DrawRect(new Rect2(px - 3, py - 3, 47, 47), shade);
        c.DrawRect(new Rect2(px - 2, py - 2, 45, 45), Fiery ? SignatureArt.Rgb(255, 240, 200) : tint.Lightened(0.8f));
        if ((shouting ? _shout : _calm) is { } face)
            c.DrawTextureRect(face, new Rect2(px + 1, py + 1, 40, 40), false);
        if (shouting && t < 0.7f && _shoutWhite is not null)
            c.DrawTextureRect(_shoutWhite, new Rect2(px + 1, py + 1, 40, 40), false, new Color(1, 1, 1, Flash(0.6f)));
    }

    /// Where the cut-in's words stand: they slide in from the right, settle, and leave with the band.
    private static Vector2 CutInText(float t, Vector2 screen)
        => new(Mathf.Lerp(screen.X + 40f, 390f, SignatureArt.EaseOut((t - 0.08f) / 0.22f)) + (screen.X + 200f) * SignatureArt.EaseIn((t - 1.46f) / 0.24f),
            (Mathf.CeilToInt(screen.Y / CutInTexel) - 144) / 2 * CutInTexel);

    private void DrawCutInUi(Sketch c, float t)
    {
        if (_on is null) return;
        var at = CutInText(t, c.Size);
        Label(c, Who(_on), at + new Vector2(16, 280), 36, Fiery ? SignatureArt.Rgb(255, 240, 205) : TypeColor.Lightened(0.8f), 4, TypeColor.Darkened(0.7f));
    }

    private void PlaceCutInName(float t, Vector2 screen)
    {
        _name!.Visible = true;
        string name = GameText.Name(_on!.Skill).ToUpperInvariant();
        ShowName(name, CutInText(t, screen) + new Vector2(0, 300), Fit(name, 132, screen.X - 390f - 24f), 9, TypeColor.Darkened(0.7f), (t - 0.4f) / 0.35f);
    }

    // ── Full piece ──────────────────────────────────────────────────────────────
    private CutawayScene? SceneFor(Moment m)
    {
        // The scene is looked up again only when the racer or the move changes; the racer is
        // compared by reference.
        if (_sceneFor.Racer != (object)m.Racer || _sceneFor.Skill != m.Skill.Key)
        {
            _sceneFor = (m.Racer, m.Skill.Key);
            _scene = CutawayScene.For(m.Racer, m.Skill);
        }
        return _scene;
    }

    private bool HasStage(Moment m) => SceneFor(m) is not null;

    /// Loads a moment's faces, sounds and scene ahead of time, so its first frame plays without a stall.
    private void Prepare(Moment m)
    {
        var portrait = SpriteSet.For(m.Racer).Portrait;
        _calm = Emotion(m, "Determined") ?? portrait;
        _shout = Emotion(m, "Shouting") ?? portrait;
        // The white version of the shout face is the flash overlay drawn at the start of the
        // shout.
        _shoutWhite = SignatureArt.White(_shout);
        var cry = Sound($"cries/{m.Racer.Species.Id}");
        var scene = SceneFor(m);
        _stageCues = scene is null
            ? null
            : Array.ConvertAll(scene.Cues, c => (c.At, c.Sfx is null ? cry : Sound("sfx/" + c.Sfx), c.Gain, c.Sfx is null));
        _cutInCues =
        [
            (0f, Sound("sfx/DUN_Aerial_Ace"), 0.9f, false),
            (0.08f, m.Skill.Type == "fire" ? Sound("sfx/DUN_Ember") : Sound("sfx/DUN_Stat_Up"), 0.8f, false),
            (CutInShout, cry, 0.9f, true),
        ];
        // Baking here moves the cost of building the scene out of the moment it starts.
        if (Level == Cutaways.Full && HasStage(m))
        {
            Build();
            Size(GetViewport().GetVisibleRect().Size);
            BakeStage();
        }
    }

    private static Texture2D? Emotion(Moment m, string emotion)
    {
        if (SkinArt.Worn(m.Racer) is { } skin && SkinArt.Emotion(m.Racer.Species, emotion, skin) is { } dressed)
            return dressed;
        string path = $"res://content/pokemon/battle/portraits/{GameContent.SpriteFor(m.Racer)}/{emotion}.png";
        return ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
    }

    private (float At, AudioStream? Sound, float Gain, bool Cry)[] StageCues(Moment m) => _stageCues ?? [];

    private (float At, AudioStream? Sound, float Gain, bool Cry)[] CutInCues(Moment m) => _cutInCues ?? [];

    /// Bakes the scene for the current canvas, once per scene and size.
    private void BakeStage()
    {
        // A bake is skipped only when both the grid and the scene object match the last bake.
        if (_scene is null || (_bakedFor == _cells && ReferenceEquals(_bakedScene, _scene))) return;
        _bakedFor = _cells;
        _bakedScene = _scene;
        _scene.Bake(_cells);
    }

    /// A white flash opens on the close-up, a second cuts to the stage, and a last one closes it
    /// before the race fades back in.
    private void ShowStage(float t)
    {
        var screen = GetViewport().GetVisibleRect().Size;
        var scene = _scene!;
        _dim!.Color = new Color(0, 0, 0, 0);
        float flash = 0;
        // The first 0.07 s is pure flash; the canvas is hidden then and again during the fade
        // back.
        _show!.Visible = t >= 0.07f && t < FullSeconds;
        if (t < 0.07f)
            flash = 0.9f;
        else if (t < 1.05f)
        {
            ShowPixels(scene.CloseTexel, scene.CloseView(t), screen);
            _painter!.Paint = c => scene.PaintClose(c, t);
            // The opening flash falls from 0.9 to 0 between 0.07 s and CloseFlashTo.
            if (t < CloseFlashTo) flash = (CloseFlashTo - t) / 0.07f * 0.9f;
        }
        else if (t < FullSeconds)
        {
            ShowPixels(4, new Vector2I(2, 2) + scene.StageView(t), screen);
            _painter!.Paint = c => scene.PaintStage(c, t);
            // The cut to the stage flashes at up to 0.6 and fades over 0.05 s before CutFlashTo.
            if (t < CutFlashTo) flash = (CutFlashTo - t) / 0.05f * 0.6f;
            if (t > FullSeconds - 0.12f) flash = SignatureArt.EaseOut((t - (FullSeconds - 0.12f)) / 0.12f) * 0.9f;
        }
        else
            flash = 0.9f * (1 - (t - FullSeconds) / FadeBack);
        if (t >= 0.07f && t < FullSeconds)
            flash = Math.Max(flash, scene.Flash(t));
        _flash!.Color = new Color(1, 1, 1, Flash(flash));
        PlaceStageName(t, screen);
    }

    /// <summary>
    /// The two-cell margin is taken off because the stage view is offset by it; four pixels a cell
    /// turns cells into screen space.
    /// </summary>
    private Vector2 StageCorner => (Vector2)(CutawayScene.LayoutAt(_cells) - new Vector2I(2, 2)) * 4f;

    /// The piece's card: a dark slanted plate ruled in gold, the shouting face, and who is using the move.
    private void DrawStageUi(Sketch c, float t)
    {
        if (t < 1.75f || t >= FullSeconds || _on is null || _scene is null) return;
        var shift = _scene.CardShift(t, c.Size);
        var corner = StageCorner + shift;
        float left = corner.X + 300;
        float top = corner.Y + 510;
        float right = c.Size.X + 100 + Math.Min(0f, shift.X);
        // The card is skipped when a shift would leave the plate less than 80 pixels wide.
        if (left + 80 >= right) return;
        var plate = SignatureArt.Rgb(16, 8, 10);
        plate.A = 0.9f;
        c.DrawColoredPolygon(new Vector2[] { new(left + 70, top), new(right, top), new(right, top + 170), new(left + 20, top + 170) }, plate);
        c.DrawColoredPolygon(new Vector2[] { new(left + 70, top), new(right, top), new(right, top + 6), new(left + 69, top + 6) }, Gold);
        c.DrawColoredPolygon(new Vector2[] { new(left + 21, top + 164), new(right, top + 164), new(right, top + 170), new(left + 20, top + 170) }, Gold);
        var face = corner + new Vector2(360, 498);
        c.DrawRect(new Rect2(face, new Vector2(168, 168)), Gold);
        if (_shout is not null)
            c.DrawTextureRect(_shout, new Rect2(face + new Vector2(4, 4), new Vector2(160, 160)), false);
        Label(c, Who(_on), corner + new Vector2(554, 532), 32, SignatureArt.Rgb(250, 214, 120));
    }

    private void PlaceStageName(float t, Vector2 screen)
    {
        _name!.Visible = t >= 1.75f && t < FullSeconds;
        if (!_name.Visible) return;
        var at = StageCorner + _scene!.CardShift(t, screen) + new Vector2(540, 552);
        string name = GameText.Name(_on!.Skill).ToUpperInvariant();
        ShowName(name, at, Fit(name, 100, screen.X - at.X - 24f), 6, _scene.NameEdge, (t - GlintFrom) / 0.35f);
    }

    private sealed record Moment(double At, RacerInfo Racer, SignatureInfo Skill, int? Level = null);
}
