using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>One body walking about camp, cycling through a beat of animations.</summary>
public partial class CampMon : Node2D
{
    public int PixelScale { get; private set; } = 2;

    public bool Shadow = true;

    /// <summary>Below zero draws nothing. Otherwise 0..1, the fill of a bar under the body.</summary>
    public float Gauge = -1f;

    public Color GaugeColor = Colors.SkyBlue;

    /// <summary>When set, a small framed swatch of this colour is drawn to the left of the bar.</summary>
    public Color? GaugeRole;

    public bool GaugeGold;

    private SpriteSet _set;
    private string[] _beat = DefaultBeat;
    private static readonly string[] DefaultBeat = { "Idle" };

    /// <summary>True until the mon is given its first beat.</summary>
    public bool Default => _beat == DefaultBeat;
    private int _step;
    private int _times = 1;
    private int _played;
    private double _clock;
    private Tween _walk;

    /// <summary>Offsets the animation clock, so bodies sharing a species still fall out of step.</summary>
    public int Phase;
    public int Row;

    /// <summary>Raises the sprite this much above its shadow.</summary>
    public float Lift;

    /// <summary>Fraction of the body's height hidden below a water line; a ripple is drawn instead of the shadow.</summary>
    public float Submerge;

    private double _onceLeft;
    private string _once;
    private int _onceRow;
    private double _onceClock;

    private ShaderMaterial _whiten;
    private const string WhitenShader = "shader_type canvas_item;\nuniform float whiten = 0.0;\nvoid fragment() {\n    vec4 c = texture(TEXTURE, UV) * COLOR;\n    COLOR = vec4(mix(c.rgb, vec3(1.0), whiten), c.a);\n}";

    public float Whiten { get => _whiten is null ? 0f : (float)_whiten.GetShaderParameter("whiten"); set
    {
        if (_whiten is null)
        {
            // The material is made on first set; reading Whiten before any set returns 0 without
            // creating it.
            _whiten = new ShaderMaterial { Shader = new Shader { Code = WhitenShader } };
            Material = _whiten;
        }
        _whiten.SetShaderParameter("whiten", value);
    } }

    /// <summary>scale is a whole number — the art lives on one pixel grid, and half would stretch it softly.</summary>
    public static CampMon Make(Species species, bool shiny = false, int scale = 2)
    {
        // The shiny sprite is used only when its AnimData.xml exists; otherwise the plain sprite
        // is drawn.
        var path = shiny && Godot.FileAccess.FileExists($"res://content/pokemon/sprites/{species.Sprite}/0000/0001/AnimData.xml") ? $"{species.Sprite}/0000/0001" : species.Sprite;
        return new CampMon { _set = SpriteSet.Get(path), PixelScale = scale };
    }

    /// <summary>A sprite with no Species behind it.</summary>
    public static CampMon Make(string sprite, int scale) => new() { _set = SpriteSet.Get(sprite), PixelScale = scale };

    public override void _Ready() => _clock = Phase;

    /// <summary>Each animation runs once through before the next; the list cycles.</summary>
    public void Beat(int row, params string[] anims) => Beat(row, 1, anims);

    /// <summary>Each animation runs `times` through before the next; the list cycles.</summary>
    public void Beat(int row, int times, params string[] anims)
    {
        Row = row;
        _beat = anims.Length > 0 ? anims : new[] { "Idle" };
        _times = Math.Max(1, times);
        _step = 0;
        _played = 0;
        // Restarting at Phase, not zero, keeps bodies of one species out of step after a new beat.
        _clock = Phase;
        QueueRedraw();
    }

    /// <summary>Cancels whatever's running first, so the feet are never under two masters at once.</summary>
    public Tween WalkTo(Vector2 to, double seconds, int thenRow, params string[] then)
    {
        // A second walk kills the first, so its trailing callback never resets the beat over this
        // one.
        _walk?.Kill();
        var vel = to - Position;
        Beat(FacingRow(vel), "Walk");
        _walk = CreateTween();
        _walk.TweenProperty(this, "position", to, seconds);
        // The callback runs only once the move finishes; a killed tween never fires it.
        _walk.TweenCallback(Callable.From(() => Beat(thenRow, then)));
        return _walk;
    }

    /// <summary>The row for a direction. Rows turn clockwise from up — `atan2(-dy, dx)` maths onto it.</summary>
    public static int FacingRow(Vector2 d)
    {
        // A near-zero move has no direction, so it falls back to row 0 instead of whatever atan2
        // returns for noise.
        if (d.LengthSquared() < 0.01f)
        {
            return 0;
        }
        int octant = (int)Mathf.Round(Mathf.Atan2(-d.Y, d.X) / (Mathf.Tau / 8f));
        // Maps the angle octant onto rows that turn clockwise from up. Example: straight up (dx 0,
        // dy -1) gives octant 2 and row 0; straight right gives octant 0 and row 2; straight down
        // gives octant -2 and row 4. Adding 8 before the second modulo keeps negative octants in
        // 0..7.
        return (((2 - octant) % 8) + 8) % 8;
    }

    /// <summary>
    /// A missing animation falls back to Idle, then Walk; the result is null only when the set has
    /// neither.
    /// </summary>
    private SpriteAnim Anim(string name) => _set[name] ?? _set.First("Idle", "Walk");
    public bool Has(string name) => _set[name] != null;

    /// <summary>Plays the first of the named animations the sprite has once through, then returns to the beat.</summary>
    public void Play(int row, params string[] names)
    {
        // Falls back to the last name even when the sprite lacks it, so Anim then picks Idle or
        // Walk for it.
        string name = names.FirstOrDefault(Has) ?? names.LastOrDefault() ?? "Idle";
        var anim = Anim(name);
        if (anim is null)
        {
            return;
        }

        _once = name;
        _onceRow = row;
        // The one-off length is converted from 1/60 s ticks to seconds, to count down against
        // delta.
        _onceLeft = anim.TotalDuration / 60.0;
        _onceClock = 0;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_once is not null)
        {
            _onceLeft -= delta;
            // Frame durations are counted in ticks of 1/60 s, so seconds are scaled by 60 to share
            // their unit.
            _onceClock += delta * 60.0;
            if (_onceLeft <= 0)
            {
                _once = null;
            }
            QueueRedraw();
        }

        var current = Anim(_beat[_step]);
        if (current is null)
        {
            return;
        }

        _clock += delta * 60.0;
        if (_clock >= current.TotalDuration)
        {
            // Subtracting rather than zeroing carries the overshoot into the next cycle, so long
            // frames don't drift the timing.
            _clock -= current.TotalDuration;
            // Only after `_times` full runs does the beat move on; `_step` wraps, so the list
            // repeats for ever.
            if (++_played >= _times)
            {
                _played = 0;
                _step = (_step + 1) % _beat.Length;
            }
        }
        QueueRedraw();
    }

    /// <summary>The body's height in screen pixels.</summary>
    public float Height => _set.BodyHeight * PixelScale;

    public override void _Draw()
    {
        int unit = PixelScale;

        // Offset that puts the body back on the pixel grid.
        var grid = Position / unit;
        // With pixel mode on, `at` is the gap from the true position to the nearest grid point,
        // added to every drawn shape. Example: scale 2 and x 7 gives 8 - 7 = 1.
        var at = PixelCanvas.On ? grid.Round() * unit - Position : Vector2.Zero;
        var raise = PixelCanvas.On ? Mathf.Round(Lift / unit) * unit : Lift;

        var pen = new PixelPen(this, PixelCanvas.On ? unit : 1, at);

        // ShadowSize 0 is small, 2 is large, any other value is medium; widths are in art pixels
        // before scaling.
        int shadowInt = _set.ShadowSize switch { 0 => 10, 2 => 26, _ => 17 };
        var cw = shadowInt * unit;
        // The shadow shrinks and fades as the body lifts.
        var squeeze = 1f / (1f + raise / 120f);

        if (Shadow && Submerge <= 0)
        {
            if (PixelCanvas.On)
            {
                pen.Oval(at + new Vector2(0, -unit), new Vector2(cw / 2f * squeeze, 3 * unit * squeeze), new Color(0, 0, 0, 0.3f * squeeze));
            }
            else
            {
                DrawColoredPolygon(Ellipse(new Vector2(0, -unit), cw / 2f * squeeze, 3 * unit * squeeze, 20), new Color(0, 0, 0, 0.3f * squeeze));
            }
        }

        var drawing = _once is not null ? Anim(_once) : Anim(_beat[_step]);
        if (drawing is not null)
        {
            int frame = drawing.FrameAt(_once is not null ? _onceClock : _clock);
            // Clamped so a facing row beyond the sheet's rows still draws a real row.
            int usingRow = Math.Clamp(_once is not null ? _onceRow : Row, 0, drawing.Rows - 1);
            var src = drawing.Region(frame, usingRow);
            var anchor = new Vector2(0, -_set.FeetBelowCentre * unit - raise);
            var p = new Vector2(Mathf.Round(anchor.X - drawing.FrameWidth * unit / 2f), Mathf.Round(anchor.Y - drawing.FrameHeight * unit / 2f));

            if (PixelCanvas.On)
            {
                var pv = p / unit;
                p = pv.Round() * unit + at;
            }

            var dst = new Rect2(p, src.Size * unit);

            if (Submerge > 0)
            {
                // Cut the frame off at the water line.
                float line = -raise - Submerge * Height;
                // Counts whole art rows above the water line, from the sprite's top, clamped to
                // the frame height. With none visible nothing is drawn, but the ripple still is.
                float visible = Mathf.Clamp(Mathf.Floor((line + at.Y - p.Y) / unit), 0, src.Size.Y);
                src = new Rect2(src.Position, new Vector2(src.Size.X, visible));
                dst = new Rect2(p, new Vector2(dst.Size.X, visible * unit));

                if (visible > 0)
                {
                    DrawTextureRectRegion(drawing.Texture, dst, src);
                }

                // The ripple pulses in steps on the pixel grid, smoothly otherwise.
                int step = Mathf.FloorToInt(_clock / 5f);
                if (PixelCanvas.On)
                {
                    float pulse = 1f + 0.08f * Mathf.Sin(step * 1.25f);
                    var center = new Vector2(at.X, p.Y + visible * unit);
                    // The radius is rounded to whole units so the oval keeps to the pixel grid.
                    var radius = new Vector2(Mathf.Round(cw * 0.6f * pulse / unit) * unit, 2.5f * unit);
                    pen.Oval(center, radius, new Color(1, 1, 1, 0.28f));
                    pen.Ring(center, radius, new Color(1, 1, 1, 0.8f));
                }
                else
                {
                    float pulse = 1f + 0.08f * Mathf.Sin((float)_clock * 0.25f);
                    var ripple = Ellipse(new Vector2(0, line), cw * 0.6f * pulse, 2.5f * unit, 20);
                    DrawColoredPolygon(ripple, new Color(1, 1, 1, 0.28f));
                    // The first point is repeated so the outline closes.
                    DrawPolyline(ripple.Append(ripple[0]).ToArray(), new Color(1, 1, 1, 0.8f), unit);
                }
            }
            else
            {
                DrawTextureRectRegion(drawing.Texture, dst, src);
            }
        }

        if (Gauge >= 0)
        {
            var bw = new Vector2(-14 * unit, 3 * unit);
            var w = new Vector2(28 * unit, 4 * unit);
            var bar = new Rect2(at + bw, w);

            // White frame, gold when GaugeGold is set.
            var frame = GaugeGold ? CareerCardLook.Gold : Colors.White;
            DrawRect(bar.Grow(unit), frame);

            if (GaugeRole is { } role)
            {
                // The swatch sits one unit-gap to the left of the bar and shares its height.
                var swatch = new Rect2(bar.Position - new Vector2(5 * unit, 0), new Vector2(4 * unit, bar.Size.Y));
                DrawRect(swatch.Grow(unit), frame);
                DrawRect(swatch, role);
            }

            DrawRect(bar, new Color(0.12f, 0.16f, 0.27f, 0.75f));
            // Gauge is clamped, so values above 1 draw a full bar.
            float fw = Mathf.Clamp(Gauge, 0, 1) * bar.Size.X;
            if (PixelCanvas.On)
            {
                fw = Mathf.Round(fw / unit) * unit;
            }

            DrawRect(new Rect2(bar.Position, new Vector2(fw, bar.Size.Y)), GaugeColor);
        }
    }

    public static Vector2[] Ellipse(Vector2 c, float rx, float ry, int n = 20) =>
        Enumerable.Range(0, n).Select(i => c + new Vector2(Mathf.Cos(Mathf.Tau * i / n) * rx, Mathf.Sin(Mathf.Tau * i / n) * ry)).ToArray();
}
