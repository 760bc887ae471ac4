using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The shared kit of the signature scenes: the colour and easing helpers every cutaway calls, and the
/// painters they bake and draw with. Everything here works on whole pixels of the 320x180 design grid.
/// </summary>
public static class SignatureArt
{
    /// <summary>The flame's hot yellow.</summary>
    public static readonly Color Yellow = Rgb(0xF8, 0xD0, 0x30);

    /// <summary>The flame's orange.</summary>
    public static readonly Color Orange = Rgb(0xF0, 0x80, 0x30);

    /// <summary>The flame's red.</summary>
    public static readonly Color Red = Rgb(0xD8, 0x30, 0x20);

    /// <summary>A flame ramp, white-hot core to dark red tip.</summary>
    public static readonly Color[] Flame = [Colors.White, Yellow, Orange, Rgb(0xC8, 0x38, 0x20), Rgb(0x70, 0x18, 0x18)];

    /// <summary>The shared fire sheet, for the scenes that draw flames from the move art; loaded on first use,
    /// so the colours here can be read without the engine's loader.</summary>
    public static MoveSheet Fire => _fire ??= new("PRAS-Fire");

    private static MoveSheet _fire;

    /// <summary>An opaque colour from 0..255 channels.</summary>
    public static Color Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);

    /// <summary>
    /// The picture's plain white silhouette: every pixel keeps its alpha and turns white. Null in, null out.
    /// </summary>
    public static Texture2D White(this Texture2D picture)
    {
        if (picture?.GetImage() is not { } image) return null;
        image.Decompress();
        image.Convert(Image.Format.Rgba8);
        for (int y = 0; y < image.GetHeight(); y++)
            for (int x = 0; x < image.GetWidth(); x++)
                image.SetPixel(x, y, Colors.White with { A = image.GetPixel(x, y).A });
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>The frame number at <paramref name="t"/> for an animation running at <paramref name="fps"/>.</summary>
    public static int Step(float t, float fps = 12f) => (int)Mathf.Floor(t * fps);

    /// <summary><paramref name="a"/> blended toward <paramref name="b"/> by <paramref name="k"/>, clamped to 0..1.</summary>
    public static Color Mix(Color a, Color b, float k) => a.Lerp(b, Mathf.Clamp(k, 0f, 1f));

    /// <summary>Quadratic ease in; the input is clamped to 0..1, so a beat before its start reads 0.</summary>
    public static float EaseIn(float k)
    {
        k = Mathf.Clamp(k, 0f, 1f);
        return k * k;
    }

    /// <summary>Quadratic ease out; the input is clamped to 0..1.</summary>
    public static float EaseOut(float k)
    {
        k = Mathf.Clamp(k, 0f, 1f);
        return 1f - (1f - k) * (1f - k);
    }

    /// <summary>Smoothstep; the input is clamped to 0..1.</summary>
    public static float EaseBoth(float k)
    {
        k = Mathf.Clamp(k, 0f, 1f);
        return k * k * (3f - 2f * k);
    }

    /// <summary>
    /// A flame's size factor: 1 less up to <paramref name="amount"/>, re-rolled twelve times a second, the
    /// same for the same seed and frame.
    /// </summary>
    public static float Flicker(int seed, float t, float amount) => 1f - amount * SpeedFx.Hash(seed, Step(t, 12f));

    /// <summary>
    /// One tongue of flame from its foot at (<paramref name="x"/>, <paramref name="y"/>) upward:
    /// <paramref name="length"/> tall, <paramref name="width"/> wide at the foot, its tip leaning
    /// <paramref name="lean"/> px sideways, its sides bowed by <paramref name="bow"/>. The ramp runs from the
    /// core (first) to the tip (last); null or empty takes <see cref="Flame"/>.
    /// </summary>
    public static void Tongue(PixelPen pen, float x, float y, float length, float width, float lean = 0f, float bow = 0f, params Color[] ramp)
    {
        if (length < 1f || width <= 0f) return;
        if (ramp == null || ramp.Length == 0) ramp = Flame;
        int rows = Mathf.CeilToInt(length);
        for (int r = 0; r < rows; r++)
        {
            float k = r / length;
            float half = width * 0.5f * Mathf.Pow(1f - k, 0.7f) * (1f + bow * 0.1f * Mathf.Sin(k * Mathf.Pi));
            if (half < 0.5f) continue;
            float cx = x + lean * k * k;
            // The outer band takes the ramp's tip end the higher it climbs, and the core the hotter end.
            int outer = Math.Min(ramp.Length - 1, (int)(k * ramp.Length));
            pen.Box(new Rect2(Mathf.Round(cx - half), Mathf.Round(y - r - 1), Mathf.Max(1f, Mathf.Round(half * 2)), 1f), ramp[outer]);
            float core = half * 0.5f * (1f - k);
            if (core >= 0.5f)
                pen.Box(new Rect2(Mathf.Round(cx - core), Mathf.Round(y - r - 1), Mathf.Max(1f, Mathf.Round(core * 2)), 1f), ramp[Math.Max(0, outer - 1)]);
        }
    }

    /// <summary>
    /// A jagged bolt from <paramref name="from"/> to <paramref name="to"/>: a joint every
    /// <paramref name="step"/> px, each pushed up to <paramref name="jag"/> px off the straight line, the
    /// same for the same seed. The ends stay where they are given.
    /// </summary>
    public static Vector2[] Bolt(Vector2 from, Vector2 to, float jag, float step, int seed)
    {
        float length = from.DistanceTo(to);
        int joints = Math.Max(1, Mathf.CeilToInt(length / Mathf.Max(1f, step)));
        var side = length > 0 ? (to - from).Normalized().Orthogonal() : Vector2.Zero;
        var points = new Vector2[joints + 1];
        for (int i = 0; i <= joints; i++)
        {
            var p = from.Lerp(to, i / (float)joints);
            if (i > 0 && i < joints) p += side * (SpeedFx.Hash(seed, i) * 2f - 1f) * jag;
            points[i] = p.Floor();
        }
        return points;
    }

    /// <summary>
    /// A picture painted pixel by pixel at bake time and turned into a texture once. Colours with alpha
    /// below 1 blend over what is already there.
    /// </summary>
    public sealed class Bake
    {
        /// <summary>The picture's pixels, kept here until <see cref="Texture"/> hands them to the engine.</summary>
        private readonly Color[] _pixels;

        public int Width { get; }
        public int Height { get; }

        public Bake(int width, int height)
        {
            Width = Math.Max(1, width);
            Height = Math.Max(1, height);
            _pixels = new Color[Width * Height];
        }

        /// <summary>One pixel; off the picture does nothing.</summary>
        public void Put(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height || color.A <= 0f) return;
            ref var pixel = ref _pixels[y * Width + x];
            pixel = color.A < 1f ? pixel.Blend(color) : color;
        }

        /// <summary>One row from <paramref name="x0"/> to <paramref name="x1"/>, both included.</summary>
        private void Run(int x0, int x1, int y, Color color)
        {
            for (int x = Math.Max(0, x0); x <= Math.Min(Width - 1, x1); x++) Put(x, y, color);
        }

        /// <summary>
        /// The rows from <paramref name="y0"/> up to (not including) <paramref name="y1"/> in bands of the
        /// given colours, top to bottom, each band an equal share.
        /// </summary>
        public void Gradient(int y0, int y1, params Color[] bands)
        {
            if (bands == null || bands.Length == 0 || y1 <= y0) return;
            for (int y = y0; y < y1; y++)
            {
                int band = Math.Min(bands.Length - 1, (y - y0) * bands.Length / (y1 - y0));
                Run(0, Width - 1, y, bands[band]);
            }
        }

        /// <summary>A filled ellipse inside the box from (<paramref name="x0"/>, <paramref name="y0"/>) to
        /// (<paramref name="x1"/>, <paramref name="y1"/>), both corners included.</summary>
        public void Oval(int x0, int y0, int x1, int y1, Color color)
        {
            if (x1 < x0) (x0, x1) = (x1, x0);
            if (y1 < y0) (y0, y1) = (y1, y0);
            float cx = (x0 + x1) / 2f, cy = (y0 + y1) / 2f, rx = (x1 - x0) / 2f + 0.5f, ry = (y1 - y0) / 2f + 0.5f;
            for (int y = y0; y <= y1; y++)
            {
                float dy = (y - cy) / ry;
                float span = 1f - dy * dy;
                if (span < 0f) continue;
                float half = rx * Mathf.Sqrt(span);
                Run(Mathf.RoundToInt(cx - half + 0.5f), Mathf.RoundToInt(cx + half - 0.5f), y, color);
            }
        }

        /// <summary>A one-pixel line through the points in turn.</summary>
        public void Line(IReadOnlyList<Vector2> points, Color color)
        {
            if (points.Count == 1) Put((int)points[0].X, (int)points[0].Y, color);
            for (int i = 1; i < points.Count; i++) Segment(points[i - 1], points[i], color);
        }

        public void Line(Vector2 a, Vector2 b, Color color) => Segment(a, b, color);

        public void Line(Vector2 a, Vector2 b, Vector2 c, Color color)
        {
            Segment(a, b, color);
            Segment(b, c, color);
        }

        private void Segment(Vector2 a, Vector2 b, Color color)
        {
            int x0 = Mathf.RoundToInt(a.X), y0 = Mathf.RoundToInt(a.Y), x1 = Mathf.RoundToInt(b.X), y1 = Mathf.RoundToInt(b.Y);
            int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0), sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
            while (true)
            {
                Put(x0, y0, color);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>A filled polygon, even-odd, sampled at pixel centres, with its outline drawn too so thin
        /// shapes never vanish.</summary>
        public void Polygon(IReadOnlyList<Vector2> points, Color color)
        {
            int n = points.Count;
            if (n == 0) return;
            float top = float.MaxValue, bottom = float.MinValue;
            foreach (var p in points) { top = Mathf.Min(top, p.Y); bottom = Mathf.Max(bottom, p.Y); }
            var cross = new List<float>();
            for (int y = Math.Max(0, Mathf.FloorToInt(top)); y <= Math.Min(Height - 1, Mathf.CeilToInt(bottom)); y++)
            {
                float sy = y + 0.5f;
                cross.Clear();
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    var a = points[i];
                    var b = points[j];
                    if ((a.Y <= sy) != (b.Y <= sy)) cross.Add(a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
                cross.Sort();
                for (int k = 0; k + 1 < cross.Count; k += 2)
                    Run(Mathf.CeilToInt(cross[k] - 0.5f), Mathf.FloorToInt(cross[k + 1] - 0.5f), y, color);
            }
            // The outline is drawn opaque only once per pixel: a translucent fill would double up along it.
            if (color.A >= 1f)
                for (int i = 0; i < n; i++) Segment(points[i], points[(i + 1) % n], color);
        }

        /// <summary>The picture as a texture, made fresh on each call.</summary>
        public ImageTexture Texture()
        {
            var data = new byte[_pixels.Length * 4];
            for (int i = 0; i < _pixels.Length; i++)
            {
                var c = _pixels[i];
                data[4 * i] = (byte)Math.Clamp(c.R8, 0, 255); data[4 * i + 1] = (byte)Math.Clamp(c.G8, 0, 255);
                data[4 * i + 2] = (byte)Math.Clamp(c.B8, 0, 255); data[4 * i + 3] = (byte)Math.Clamp(c.A8, 0, 255);
            }
            return ImageTexture.CreateFromImage(Image.CreateFromData(Width, Height, false, Image.Format.Rgba8, data));
        }
    }

    /// <summary>
    /// Sparks or motes drifting up through <see cref="Area"/>: each rises at its own speed up to
    /// <c>lift</c> px/s, sways sideways up to <c>arc</c> px, and wraps round to the bottom, so the field
    /// never runs dry. Positions are a pure function of time.
    /// </summary>
    public sealed class Embers
    {
        private readonly (float X, float Y, float Speed, float Phase, Color Color)[] _motes;
        private readonly float _arc;

        public readonly Rect2 Area;

        public Embers(int count, Rect2 area, int seed, float arc, float lift, params Color[] colors)
        {
            Area = area;
            _arc = arc;
            if (colors == null || colors.Length == 0) colors = [Colors.White];
            _motes = new (float, float, float, float, Color)[Math.Max(0, count)];
            for (int i = 0; i < _motes.Length; i++)
                _motes[i] = (SpeedFx.Hash(seed, i * 4) * area.Size.X, SpeedFx.Hash(seed, i * 4 + 1) * area.Size.Y,
                    lift * (0.5f + 0.5f * SpeedFx.Hash(seed, i * 4 + 2)), SpeedFx.Hash(seed, i * 4 + 3) * Mathf.Tau,
                    colors[i % colors.Length]);
        }

        /// <summary>Every mote at <paramref name="t"/>, shifted by <paramref name="offset"/> and blown
        /// sideways at <paramref name="wind"/> px/s.</summary>
        public void Draw(CanvasItem c, float t, Vector2 offset = default, float wind = 0f)
        {
            float w = Mathf.Max(1f, Area.Size.X), h = Mathf.Max(1f, Area.Size.Y);
            foreach (var m in _motes)
            {
                float y = Mathf.PosMod(m.Y - m.Speed * t, h);
                float x = Mathf.PosMod(m.X + wind * t + _arc * Mathf.Sin(m.Phase + t * 3f), w);
                // Motes fade out near the top of the field instead of popping away.
                var color = m.Color with { A = m.Color.A * Mathf.Clamp(y / (h * 0.25f), 0f, 1f) };
                c.DrawRect(new Rect2((Area.Position + new Vector2(x, y) + offset).Floor(), Vector2.One), color);
            }
        }
    }

    /// <summary>
    /// Speed lines racing right to left through <see cref="Area"/> at about <c>speed</c> px/s, each at
    /// least <c>height</c> px long and up to <c>span</c> px longer, wrapping round so the rush never ends.
    /// </summary>
    public sealed class Streaks
    {
        private readonly (float X, float Y, float Speed, float Length, Color Color)[] _lines;

        public readonly Rect2 Area;

        public Streaks(int count, Rect2 area, int seed, float speed, Color[] colors, float height, float span)
        {
            Area = area;
            if (colors == null || colors.Length == 0) colors = [Colors.White];
            _lines = new (float, float, float, float, Color)[Math.Max(0, count)];
            for (int i = 0; i < _lines.Length; i++)
                _lines[i] = (SpeedFx.Hash(seed, i * 4) * area.Size.X, Mathf.Floor(SpeedFx.Hash(seed, i * 4 + 1) * area.Size.Y),
                    speed * (0.7f + 0.6f * SpeedFx.Hash(seed, i * 4 + 2)),
                    Mathf.Round(height + span * SpeedFx.Hash(seed, i * 4 + 3)), colors[i % colors.Length]);
        }

        /// <summary>
        /// The first <paramref name="count"/> lines (all of them when negative) at <paramref name="t"/>.
        /// <paramref name="span"/>, when given, says which x range of each row may show a line.
        /// </summary>
        public void Draw(CanvasItem c, float t, Vector2 offset = default, int count = -1, Func<float, (float From, float To)> span = null)
        {
            int n = count < 0 ? _lines.Length : Math.Min(count, _lines.Length);
            float wrap = Area.Size.X + 60f;
            for (int i = 0; i < n; i++)
            {
                var l = _lines[i];
                float x = Area.Position.X + Area.Size.X - Mathf.PosMod(l.X + l.Speed * t, wrap);
                float y = Area.Position.Y + l.Y;
                float from = x, to = x + l.Length;
                if (span != null)
                {
                    var (a, b) = span(y);
                    from = Mathf.Max(from, a);
                    to = Mathf.Min(to, b);
                }
                if (to - from < 1f) continue;
                c.DrawRect(new Rect2(new Vector2(from, y) + offset, new Vector2(to - from, 1f)).Abs(), l.Color);
            }
        }
    }

    /// <summary>
    /// Falling rain or snow in <see cref="Area"/>: drops move along <c>way</c> at a speed between the two
    /// given, each a streak between the two lengths given, wrapping round the field.
    /// </summary>
    public sealed class Rain
    {
        private readonly (float X, float Y, float Speed, float Length, Color Color)[] _drops;
        private readonly Vector2 _way;

        public readonly Rect2 Area;

        public Rain(int count, Rect2 area, int seed, Vector2 way, float slowest, float fastest, float shortest, float longest, params Color[] colors)
        {
            Area = area;
            _way = way == Vector2.Zero ? Vector2.Down : way.Normalized();
            if (colors == null || colors.Length == 0) colors = [Colors.White];
            _drops = new (float, float, float, float, Color)[Math.Max(0, count)];
            for (int i = 0; i < _drops.Length; i++)
                _drops[i] = (SpeedFx.Hash(seed, i * 4) * area.Size.X, SpeedFx.Hash(seed, i * 4 + 1) * area.Size.Y,
                    Mathf.Lerp(slowest, fastest, SpeedFx.Hash(seed, i * 4 + 2)),
                    Mathf.Lerp(shortest, longest, SpeedFx.Hash(seed, i * 4 + 3)), colors[i % colors.Length]);
        }

        /// <summary>The first <paramref name="count"/> drops (all when negative) at <paramref name="t"/>,
        /// the field panned <paramref name="pan"/> px to the left.</summary>
        public void Draw(PixelPen pen, float t, float pan = 0f, int count = -1)
        {
            int n = count < 0 ? _drops.Length : Math.Min(count, _drops.Length);
            float w = Mathf.Max(1f, Area.Size.X), h = Mathf.Max(1f, Area.Size.Y);
            for (int i = 0; i < n; i++)
            {
                var d = _drops[i];
                var moved = _way * d.Speed * t;
                var head = Area.Position + new Vector2(Mathf.PosMod(d.X + moved.X - pan, w), Mathf.PosMod(d.Y + moved.Y, h));
                pen.Line(head.Floor(), (head - _way * d.Length).Floor(), d.Color);
            }
        }
    }
}

/// <summary>The scenes' colour blend as a call on the colour itself: <c>wall.Mix(light, 0.4f)</c>.</summary>
public static class ColorMix
{
    public static Color Mix(this Color a, Color b, float k) => SignatureArt.Mix(a, b, k);
}
