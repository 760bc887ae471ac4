using Godot;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>
/// The course, all of it, on one screen, with a dot wherever each racer is along it.
/// </summary>
public partial class CourseMap : Control
{
    /// <summary>Screen pixels per texel of the course texture.</summary>
    public const float Texel = 2f;
    /// <summary>Margin kept round the course, in screen pixels.</summary>
    const float Pad = 6f;
    /// <summary>Foreshortening of height: the course lies on the ground and is seen at a slant.</summary>
    const float Tilt = .55f;
    /// <summary>Metres between two points of the centreline.</summary>
    const float Step = 4f;
    /// <summary>
    /// Stamp radii, in texels, for the dark outline and the coloured road inside it.
    /// </summary>
    const float Outline = 2.4f;
    const float Fill = 1.4f;
    /// <summary>Fades the road the leader has already passed: `along` holds how far along the course each pixel of the road is.</summary>
    const string FadeCode = """
        shader_type canvas_item;
        uniform sampler2D along : filter_nearest;
        uniform float done;
        void fragment() {
            vec4 c = texture(TEXTURE, UV);
            vec4 a = texture(along, UV);
            if (a.a > 0.5 && a.r + a.g / 255.0 < done) c.a *= 0.35;
            COLOR = c;
        }
        """;
    static Shader _fadeShader;

    public static readonly Vector2 Inside = new(228, 70);
    public static readonly Vector2 Slim = new(176, 50);
    static readonly Color KerbRed = new("e0414f");
    static readonly Color Shade = new(0, 0, 0, .28f);

    public Vector2 Room { get; }

    RaceResult _result;
    Frame _frame;
    int _follow = -1;
    int[] _segment = [];
    Vector2[] _onMap = [];
    Vector2 _middle;
    readonly Vector2I _pixels;
    byte[] _rgba = [];
    /// <summary>How far along the course each pixel of the road is, as a 16-bit fraction in red and green; alpha marks it as road at all.</summary>
    byte[] _along = [];
    float _alongAt = -1;
    int[] _order = [];
    int[] _ranks = [];
    readonly TextureRect _course;
    ImageTexture _texture;
    ImageTexture _alongTexture;
    /// <summary>Everything above the course texture: the finish flag, the racers' dots and their number chips.</summary>
    readonly Control _marks;
    readonly List<Rect2> _placed = [];
    readonly ShaderMaterial _fade;
    string[] _numbers = [];
    UiSkin _skin;

    public CourseMap() : this(Inside) { }

    /// <param name="room">The size of the map on screen; Inside and Slim are the usual ones.</param>
    public CourseMap(Vector2 room)
    {
        Room = room;
        // Inside gives a 114 x 35 texture at this scale. Sizes that are not a multiple of Texel
        // are truncated.
        _pixels = new Vector2I(
            (int)(room.X / Texel),
            (int)(room.Y / Texel));
        CustomMinimumSize = room;
        MouseFilter = MouseFilterEnum.Ignore;

        var fade = new ShaderMaterial();
        // One shader is shared by every map, while each map has its own material and parameters.
        fade.Shader = _fadeShader ??= new() { Code = FadeCode };
        _fade = fade;

        _course = new TextureRect
        {
            Size = room,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = _fade,
        };
        AddChild(_course);

        _marks = new Control
        {
            Size = room,
            TextureFilter = TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _marks.Draw += DrawMarks;
        AddChild(_marks);
    }

    public static Color KindColor(Segment s) => s.Kind switch
    {
        SegmentKind.Swim => new("3b8fd8"),
        SegmentKind.Fly => new("bee3f8"),
        SegmentKind.Focus => new("8d8a86"),
        SegmentKind.Hazard => TrackRenderer.HazardColor(s.Hazard),
        SegmentKind.Berry => new("3f9142"),
        SegmentKind.Final => new("f6e05e"),
        SegmentKind.Climb => new("d9b77a"),
        _ => new("caa36a"),
    };

    public void Setup(RaceResult r)
    {
        _result = r;
        _frame = null;
        _onMap = Fit(Shape(r.Course), _pixels, Pad / Texel);
        _middle = Vector2.Zero;
        foreach (var p in _onMap) _middle += p;
        // The mean centreline point is found in texel units and then scaled to screen pixels, to
        // match OnMap. Chips are pushed away from this point.
        _middle = _middle / _onMap.Length * Texel;

        _order = new int[r.Racers.Length];
        _ranks = new int[r.Racers.Length];
        _numbers = new string[r.Racers.Length];
        for (var i = 0; i < _numbers.Length; i++) _numbers[i] = (i + 1).ToString();

        Paint();
        _fade.SetShaderParameter("done", 0f);
        _marks.QueueRedraw();
    }

    public void UpdateFrame(Frame f, int follow)
    {
        _frame = f;
        _follow = follow;

        // A theme change after Setup has to reach the texture too.
        if (_skin != UiTheme.Skin)
        {
            // Paint rebuilds both textures from _onMap, so the course stays put and only the
            // colours change.
            Paint();
        }

        var max = 0.0;
        foreach (var rf in f.Racers) max = Math.Max(max, rf.Pos.ToDouble());
        // A little short of the leader, so the road right under the leading dot is not faded yet.
        _fade.SetShaderParameter("done", (float)(max / _result.Course.Length) - .004f);
        _marks.QueueRedraw();
    }

    #region Laying it out

    /// <summary>Where every point of the centreline is, flat, before it is fitted onto the window.</summary>
    Vector2[] Shape(Course c)
    {
        var n = (int)Math.Ceiling(c.Length / Step) + 1;
        var heading = new float[n];
        _segment = new int[n];
        int k = 0; var at = 0f;
        // Which segment each point falls in.
        for (int i = 0; i < n; i++)
        {
            var p = MathF.Min(i * Step, c.Length);
            while (k < c.Segments.Length - 1 && p >= at + c.Segments[k].Length) at += c.Segments[k++].Length;
            _segment[i] = k;
        }

        if (Hd2dCurve.Bent)
        {
            // Follow the same curve the track itself is bent along.
            for (int i = 0; i < n; i++) heading[i] = Hd2dCurve.Heading(MathF.Min(i * Step, c.Length) * 10 * (1f / 24));
        }
        else
        {
            for (int i = 1; i < n; i++)
            {
                var s = c.Segments[_segment[i]];
                var t = System.Math.Min(System.Math.Abs(s.Bend), Hd2dCurve.Turns.Length - 1);
                // A whole segment turns by Turns[t] degrees, spread evenly over its points. For
                // example, 90 degrees over a 40 m segment adds 9 degrees per 4 m step. The first
                // point keeps heading 0.
                heading[i] = heading[i - 1] + System.Math.Sign(s.Bend) * Mathf.DegToRad(Hd2dCurve.Turns[t]) * Step / s.Length;
            }
        }

        var flat = new Vector2[n];
        for (var i = 1; i < n; i++)
        {
            // Stepping along the average of the two headings follows the bend more closely than
            // using either end alone.
            var h = (heading[i - 1] + heading[i]) / 2;
            flat[i] = flat[i - 1] + Step * new Vector2(MathF.Cos(h), -MathF.Sin(h));
        }
        return flat;
    }

    /// <summary>The whole course turned to whatever lets it be drawn largest in the window, scaled up as far as that allows and laid down the middle.</summary>
    static Vector2[] Fit(Vector2[] at, Vector2I size, float pad)
    {
        float bestScore = -1f;
        float turn = 0f;
        var span = at[^1] - at[0];
        // Tries 120 turns, 3 degrees apart, and keeps whichever allows the largest scale.
        for (var i = 0; i < 120; i++)
        {
            var a = i * Mathf.Tau / 120;
            // Keep the far end to the right of the start.
            if (span.Rotated(a).X < 0) continue;
            var (lo, hi) = Bounds(at, a);
            var g = hi - lo;
            var s = Mathf.Min((size.X - 2 * pad) / Mathf.Max(g.X, 1), (size.Y - 2 * pad) / Mathf.Max(g.Y, 1));
            // A new angle must beat the best by more than 0.1%. Ties and near-ties keep the
            // earlier, smaller angle.
            if (s <= bestScore * 1.001f) continue;
            bestScore = s;
            turn = a;
        }
        var (min, max) = Bounds(at, turn);
        var c = min;
        // The offset that centres the scaled bounds in the texture, both across and down.
        var slack = (size - (max - min) * bestScore) / 2 - c * bestScore;
        var on = new Vector2[at.Length];
        for (var i = 0; i < at.Length; i++) on[i] = Laid(at[i], turn) * bestScore + slack;
        return on;
    }
    static Vector2 Laid(Vector2 p, float turn) => p.Rotated(turn) * new Vector2(1, Tilt);
    static (Vector2 Min, Vector2 Max) Bounds(Vector2[] at, float turn)
    {
        var lo = new Vector2(float.MaxValue, float.MaxValue);
        var hi = -lo;
        foreach (var p in at)
        {
            var q = Laid(p, turn);
            lo = lo.Min(q);
            hi = hi.Max(q);
        }
        return (lo, hi);
    }

    /// <summary>Where a point that many metres along the course falls on the map, at the middle of its texel.</summary>
    Vector2 OnMap(double metres)
    {
        var at = Mathf.Clamp((float)metres / Step, 0, _onMap.Length - 1);
        // The index stops at Length - 2 so that i + 1 is always valid. This needs at least two
        // centreline points.
        var i = Math.Min((int)at, _onMap.Length - 2);
        // Snapping to the texel centre keeps the dots on the same grid as the painted road.
        return (_onMap[i].Lerp(_onMap[i + 1], at - i).Floor() + new Vector2(.5f, .5f)) * Texel;
    }
    #endregion

    #region Painting

    void Paint()
    {
        var course = _result.Course;
        var at = _onMap;
        var dark = UiTheme.FrameDark;
        _skin = UiTheme.Skin;
        _rgba = new byte[_pixels.X * _pixels.Y * 4];
        _along = new byte[_pixels.X * _pixels.Y * 4];

        // The passes run in order: shadow, outline, fill, then kerbs and forks. Each pass paints
        // over the last, so the order decides what shows on top. Every pass also records its own
        // along value.
        for (var i = 0; i < at.Length; i++)
        {
            _alongAt = (float)i / (at.Length - 1);
            Stamp(at[i] + new Vector2(.5f, 1), Outline, Shade);
        }
        for (var i = 0; i < at.Length; i++)
        {
            _alongAt = (float)i / (at.Length - 1);
            Stamp(at[i], Outline, dark);
        }
        for (var i = 0; i < at.Length; i++)
        {
            var s = course.Segments[_segment[i]];
            var col = KindColor(s);
            // Every other 24 metres darker.
            if (s.Kind == SegmentKind.Fly && (int)(i * Step / 24f) % 2 == 1) col = col.Darkened(.3f);
            _alongAt = (float)i / (at.Length - 1);
            Stamp(at[i], Fill, col);
        }

        // Kerbs along the bends and a mark beside every fork.
        var drawn = 0f;
        for (var i = 1; i < at.Length - 1; i++)
        {
            var s = course.Segments[_segment[i]];
            var tan = (at[i + 1] - at[i - 1]).Normalized();
            var side = new Vector2(tan.Y, -tan.X);
            drawn += at[i].DistanceTo(at[i - 1]);

            _alongAt = (float)i / (at.Length - 1);
            // The kerb goes on the outside of the bend and switches between red and white every 3
            // texels of drawn road.
            if (s.Bend != 0) Stamp(at[i] + side * Math.Sign(s.Bend) * 3.4f, .75f, (int)(drawn / 3f) % 2 == 0 ? KerbRed : Colors.White);
            // The fork mark goes on the side away from the kerb, so the two never overlap.
            if (s.Fork != null) Stamp(at[i] - side * (s.Bend < 0 ? -1 : 1) * 3.4f, .6f, s.Fork.Kind == SegmentKind.Fly ? Colors.White : new("b794f4"));
        }

        // The start line across the road.
        _alongAt = -1f;
        var across = (at[1] - at[0]).Normalized();
        for (var i = -3; i <= 3; i++)
        {
            var q = at[0] + new Vector2(across.Y, -across.X) * i * Outline / 3f;
            var x = Mathf.FloorToInt(q.X);
            var y = Mathf.FloorToInt(q.Y);
            // The line is seven pixels wide with dark ends. Points outside the texture are
            // skipped, because Put does no bounds check.
            if (x >= 0 && y >= 0 && x < _pixels.X && y < _pixels.Y) Put(x, y, i is -3 or 3 ? dark : Colors.White);
        }

        _texture = Upload(_texture, _rgba);
        _alongTexture = Upload(_alongTexture, _along);
        _course.Texture = _texture;
        _fade.SetShaderParameter("along", _alongTexture);
    }

    ImageTexture Upload(ImageTexture texture, byte[] data)
    {
        var image = Image.CreateFromData(_pixels.X, _pixels.Y, false, Image.Format.Rgba8, data);
        // Reuses the existing texture after the first paint. The size never changes for a given
        // map.
        if (texture == null) return ImageTexture.CreateFromImage(image);
        texture.SetImage(image);
        return texture;
    }

    void Stamp(Vector2 at, float r, Color col)
    {
        var min = Mathf.FloorToInt(at.X - r);
        var max = Mathf.CeilToInt(at.X + r);
        var lo = Mathf.FloorToInt(at.Y - r);
        var hi = Mathf.CeilToInt(at.Y + r);
        for (var y = Math.Max(0, lo); y <= Math.Min(_pixels.Y - 1, hi); y++)
        for (var x = Math.Max(0, min); x <= Math.Min(_pixels.X - 1, max); x++)
        {
            var dx = x + .5f - at.X;
            var dy = y + .5f - at.Y;
            if (dx * dx + dy * dy > r * r) continue;
            Put(x, y, col);
            var i = (y * _pixels.X + x) * 4;
            // Packs the fraction along the course into 16 bits, high byte in red and low byte in
            // green, and sets alpha to mark the pixel as road. For example, 0.5 gives 32767, so
            // red 127 and green 255. The shader reads this back as r + g/255, about 0.502. A later
            // stamp over the same pixel overwrites the earlier one, so each pixel keeps the
            // position of the last pass that covered it.
            if (_alongAt >= 0) (_along[i], _along[i + 1], _along[i + 3]) = ((byte)((int)(_alongAt * 65535) >> 8), (byte)((int)(_alongAt * 65535) & 255), (byte)255);
        }
    }

    /// <summary>Source-over onto the course texture; alpha only goes up.</summary>
    void Put(int x, int y, Color col)
    {
        var i = (y * _pixels.X + x) * 4;
        var a = col.A;
        for (var c = 0; c < 3; c++) _rgba[i + c] = (byte)Mathf.Clamp(Mathf.Lerp(_rgba[i + c], col[c] * 255, a), 0, 255);
        // Alpha moves toward 255 in proportion to the colour's alpha, so overlapping stamps never
        // make a pixel more see-through.
        _rgba[i + 3] = (byte)Mathf.Clamp(Mathf.Lerp(_rgba[i + 3], 255, a), 0, 255);
    }
    #endregion

    #region Marks

    void DrawMarks()
    {
        if (_result == null || _frame == null) return;
        var f = _frame.Racers;
        var pen = new PixelPen(_marks, Texel);
        var dark = UiTheme.FrameDark;
        Flag(pen);

        // The ranks are negated so that an ascending sort puts the highest rank number first. The
        // leader comes last and is drawn on top. The last three entries of _order are the top
        // three.
        for (int i = 0; i < f.Length; i++) { _order[i] = i; _ranks[i] = -f[i].Rank; }
        System.Array.Sort(_ranks, _order);
        foreach (var i in _order)
        {
            var at = OnMap(f[i].Pos.ToDouble());
            // A dark base under every dot so it stands out on any colour of road.
            pen.Box(new Rect2(at - new Vector2(3, 3), new Vector2(8, 8)), dark);
            pen.Box(new Rect2(at - new Vector2(1, 1), new Vector2(4, 4)), RacerNode.Palette[i % RacerNode.Palette.Length]);
        }

        // Ring the one with the camera, blinking between gold and white.
        if (_follow >= 0 && _follow < f.Length) pen.Ring(OnMap(f[_follow].Pos.ToDouble()), Texel * 4, _frame.Tick / 6 % 2 == 0 ? UiTheme.Gold : Colors.White, 2);

        // Chips for the top three, and for the one with the camera wherever it is.
        _placed.Clear();
        // Walks the top three from the leader down, so the leader's chip gets first choice of
        // space.
        for (var i = f.Length - 1; i >= Math.Max(0, f.Length - 3); i--) Chip(_order[i]);
        // Only for ranks 3 and up. A followed racer in the top three already has a chip and gets a
        // gold border instead.
        if (_follow >= 0 && _follow < f.Length && f[_follow].Rank >= 3) Chip(_follow);
    }

    void Chip(int racer)
    {
        var rank = _frame.Racers[racer].Rank;
        var at = OnMap(_frame.Racers[racer].Pos.ToDouble());
        var font = UiTheme.Data;
        // Indexed by rank, so every rank must be below the number of racers.
        var text = _numbers[rank];
        var inked = font.GetStringSize(text, HorizontalAlignment.Left, -1, 12).X;
        var size = new Vector2(Mathf.Ceil((inked + 3 * Texel) / Texel) * Texel, 14);
        // Points away from the map's middle. A racer sitting on the middle falls back to pointing
        // straight up.
        var base_ = (at - _middle).LengthSquared() > 1 ? (at - _middle).Normalized() : Vector2.Up;

        // Out along the racer's own side of the middle, swinging either way until one doesn't overlap a chip already placed.
        var rect = new Rect2(at + base_ * 12 - size / 2, size);
        for (var k = 0; k < 10; k++)
        {
            // Tries angles of 0, -0.6, +0.6, -1.2, and so on, in radians. The distance grows by 6
            // px every four tries. Each spot is kept inside the map.
            var p = (at + base_.Rotated((k + 1) / 2 * .6f * (k % 2 == 0 ? 1 : -1)) * (12 + k / 4 * 6)).Clamp(size / 2, Room - size / 2);
            var candidate = new Rect2(p - size / 2, size);
            if (_placed.TrueForAll(r => !r.Grow(1).Intersects(candidate))) { rect = candidate; break; }
        }
        // If all ten tries overlap, the first unclamped spot is used anyway. It is still recorded
        // so later chips avoid it.
        _placed.Add(rect);
        // Snapped to whole texels so the chip lines up with the pixel grid.
        rect.Position = (rect.Position / Texel).Floor() * Texel;

        var (accent, ink) = rank switch
        {
            0 => (UiTheme.First, UiTheme.FrameDark),
            1 => (UiTheme.Silver, UiTheme.FrameDark),
            2 => (UiTheme.Bronze, UiTheme.FrameDark),
            _ => (UiTheme.AccentFill, UiTheme.OnAccent),
        };
        if (racer == _follow && rank < 3) _marks.DrawRect(rect.Grow(2 * Texel), UiTheme.Gold);
        _marks.DrawRect(rect.Grow(Texel), UiTheme.FrameDark);
        _marks.DrawRect(rect, accent);
        _marks.DrawString(font, rect.Position + new Vector2((size.X - inked) / 2, 12), text, HorizontalAlignment.Left, -1, 12, ink);
    }

    /// <summary>A chequered flag on a pole where the course ends.</summary>
    void Flag(PixelPen pen)
    {
        // The flag is placed on the same texel grid as the dots. Its Y is clamped so that a finish
        // near the top edge does not push it too far off the map.
        var at = (_onMap[^1].Floor() + new Vector2(.5f, .5f)) * Texel;
        at.Y = Mathf.Max(at.Y, 14f);
        var pole = UiTheme.FrameDark;
        pen.Box(new Rect2(at + new Vector2(-Texel, -8 * Texel), new Vector2(2 * Texel, 8 * Texel)), pole);
        pen.Box(new Rect2(at + new Vector2(Texel, -9 * Texel), new Vector2(5 * Texel, 5 * Texel)), pole);
        for (var row = 0; row < 3; row++)
        for (var col = 0; col < 4; col++)
            pen.Box(new Rect2(at + new Vector2(Texel * (1 + col), Texel * (-8 + row)), new Vector2(Texel, Texel)),
                (col + row) % 2 == 0 ? Colors.White : pole);
    }
    #endregion
}
