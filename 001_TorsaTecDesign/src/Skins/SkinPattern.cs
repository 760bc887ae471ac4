using System.Text.Json;

namespace TorsaTec.Design.Skins;

/// <summary>A regular, geometric pattern laid over the parts it lands on, in
/// one colour or a ramp.</summary>
public sealed record SkinPattern(string Kind, string[] On, SkinRamp Ramp,
    int Size = 1, int Gap = 2, int Angle = 0, int Seed = 0, int Wave = 0, double Taper = 0,
    // How much larger one soft-artwork pixel is than one hard one, in pixels; a
    // recipe keeps its size however high it's drawn.
    int Unit = 1)
{
    /// <summary>The pattern's kinds.</summary>
    public static readonly string[] Kinds = ["stripes", "spots", "checks", "scales"];

    /// <summary>The angles a pattern is laid at.</summary>
    public static readonly int[] Angles = [0, 45, 90, 135];

    /// <summary>Reads one pattern; its colours are either one colour or a ramp.</summary>
    public static SkinPattern FromJson(JsonElement e,
        IReadOnlyDictionary<string, SkinRamp>? palettes = null)
    {
        // An absent kind reads as stripes; an unknown one fails the whole read.
        var kind = SkinRecipe.Str(e, "kind") ?? "stripes";
        if (!Kinds.Contains(kind))
            throw new FormatException($"there is no pattern \"{kind}\" ({string.Join(", ", Kinds)})");
        // The angle is truncated to an int before the check, so 45.7 reads as 45.
        int angle = (int)(SkinRecipe.Num(e, "angle") ?? 0);
        if (!Angles.Contains(angle))
            throw new FormatException($"a pattern's angle is 0, 45, 90 or 135, not {angle}");

        // An explicit ramp takes precedence over a single colour; with neither, the ramp comes
        // from SkinRamp.Even() with no colour.
        var ramp = e.TryGetProperty("ramp", out var r)
            ? SkinRamp.Read(r, palettes)
            : SkinRecipe.Str(e, "colour") is { } c
                ? SkinRamp.Even(SkinColour.Parse(c)) : SkinRamp.Even();

        // Sizes are clamped rather than rejected; Unit starts at 1 and only Scaled raises it.
        return new SkinPattern(
            Kind: kind, On: SkinPick.Names(e, "on"), Ramp: ramp,
            Size: Math.Clamp((int)(SkinRecipe.Num(e, "size") ?? 1), 1, 8),
            Gap: Math.Clamp((int)(SkinRecipe.Num(e, "gap") ?? 2), 0, 16),
            Angle: angle,
            Seed: (int)(SkinRecipe.Num(e, "seed") ?? 0),
            Wave: Math.Clamp((int)(SkinRecipe.Num(e, "wave") ?? 0), 0, 4),
            Taper: Math.Clamp(SkinRecipe.Num(e, "taper") ?? 0, 0, 1),
            Unit: 1);
    }

    /// <summary>A copy with its sizes carried to another surface.</summary>
    public SkinPattern Scaled(int scale) => scale <= 1 ? this : this with
    {
        Size = Size * scale, Gap = Gap * scale, Wave = Wave * scale, Unit = scale
    };

    /// <summary>Whether one pixel is laid over, in the part's own axes: x and y
    /// run from its left and top.</summary>
    public bool Covers(int x, int y, int top = -1073741824, int height = 1073741823)
    {
        switch (Kind)
        {
            case "stripes":
            {
                // bands run along one way with a gap between, bent into a wave
                // when `wave` is set
                int drift = Wave == 0 ? 0
                    : (int)Math.Round(Wave * Math.Sin((Angle == 0 ? x : y) * 0.55 / Unit));
                // The pixel's position along the band's normal: x for 90, y for 0, and the two
                // diagonals sum or subtract x and y.
                int along = (Angle switch { 90 => x + drift, 45 => x + y + drift,
                    135 => x - y + drift, _ => y + drift });
                // a taper cuts each slanted band short at a seeded length
                int period = Size + Math.Max(1, Gap);
                // With Gap 0 the period still gets one empty pixel, so bands never merge: Size 2,
                // Gap 0 gives period 3.
                if (Mod(along, period) >= Size) return false;
                // Angle 0 bands are never tapered.
                if (Taper <= 0 || Angle == 0) return true;
                // Each band, counted by Div, keeps between 1 - Taper and all of the height; Taper
                // 0.5 with hash 400 keeps 0.8.
                double length = 1 - Taper * (Hash(Div(along, period), 7, Seed) % 1000 / 1000.0);
                return y - top <= length * height;
            }
            case "checks":
                // Cells alternate by the parity of their summed cell indices, so Gap is not used
                // here.
                return Mod(Div(x, Size) + Div(y, Size), 2) == 0;
            case "spots":
            {
                // rows half a pitch apart, each spot shifted within its cell, and
                // from size 3 on its corners cut so it reads round
                int pitch = Size + Math.Max(1, Gap);
                int row = Div(y, pitch);
                // Odd rows shift by half a pitch: pitch 5 shifts them by 2.
                int drift = (row & 1) * (pitch / 2);
                int col = Div(x - drift, pitch);
                int jitter = Hash(col, row, Seed);
                // The low bits of the hash pick the x offset and the bits from 8 up pick the y
                // offset, each within 0..Gap, so the spot stays inside its cell.
                int dx = Mod(x - drift, pitch) - jitter % (Gap + 1);
                int dy = Mod(y, pitch) - (jitter >> 8) % (Gap + 1);
                if (dx < 0 || dy < 0 || dx >= Size || dy >= Size) return false;
                // Spots of size 3 or more lose their four corner pixels.
                return Size >= 3 ? !((dx == 0 || dx == Size - 1) && (dy == 0 || dy == Size - 1)) : true;
            }
            case "scales": // a staggered arc of discs, each overlapping the row above
            {
                int row = Div(y, Size);
                // Odd rows shift by one Size so the discs stagger; each disc spans 2 * Size pixels
                // across.
                double cx = Mod(x + (row & 1) * Size, 2 * Size);
                double dy = Mod(y, Size) + 0.5;
                double dx = cx + 0.5 - Size;
                double radius = Math.Sqrt(dx * dx + dy * dy);
                // Only a ring one pixel thick at the disc's edge is drawn, giving the arc outline.
                return radius >= Size - 1 && radius < Size;
            }
            default:
                return false;
        }
    }

    /// <summary>A modulus that never goes negative.</summary>
    public static int Mod(int a, int n) => ((a % n) + n) % n;

    /// <summary>Floor division, for cells before the grid's start.</summary>
    public static int Div(int a, int n) => (int)Math.Floor(a / (double)n);

    /// <summary>Scatters a cell so its spot doesn't sit where its neighbours
    /// mirror — irregular but seeded, so a sprite reads the same every run.</summary>
    static int Hash(int a, int b, int seed)
    {
        unchecked
        {
            // Overflow wraps here by design; each input is spread by its own multiplier before
            // mixing.
            uint h = ((uint)(a * 73856093) ^ (uint)(b * 19349663)) ^ (uint)(seed * 83492791 + 0x9E3779B9);
            h ^= h >> 13; h *= 0x5BD1E995; h ^= h >> 15;
            // The sign bit is cleared so callers taking % get a non-negative result.
            return (int)(h & 0x7FFFFFFF);
        }
    }
}

/// <summary>A small piece of pixel artwork laid on a part, at a point given as
/// a share of the part's size, drawn in its own colours.</summary>
public sealed record SkinMark(string On, double X, double Y, string[] Pixels, uint[] Colours,
    bool Front = true)
{
    /// <summary>The artwork's width, in pixels.</summary>
    public int Width => Pixels.Length == 0 ? 0 : Pixels.Max(r => r.Length);

    /// <summary>The artwork's height, in pixels.</summary>
    public int Height => Pixels.Length;

    /// <summary>Reads one piece; the pixels are '.' or 1 to 4.</summary>
    public static SkinMark FromJson(JsonElement e,
        IReadOnlyDictionary<string, SkinRamp>? palettes = null)
    {
        // Without "at" a mark sits centred across and 30% down; both shares are clamped into 0..1
        // below.
        var at = e.TryGetProperty("at", out var a) ? (x: a[0].GetDouble(), y: a[1].GetDouble()) : (x: .5, y: .3);
        var pixels = e.TryGetProperty("pixels", out var rows) ? [.. rows.EnumerateArray().Select(r => r.GetString()!)] : Array.Empty<string>();
        foreach (var row in pixels)
            foreach (var c in row) if (c is not ('.' or >= '1' and <= '4'))
                throw new FormatException($"a mark's pixels are '.' or 1 to 4, not '{c}'");
        var colours = e.TryGetProperty("colours", out var k)
            ? SkinRamp.Read(k, palettes).Colours : [0xFFFFFFu];
        return new SkinMark(SkinRecipe.Str(e, "on") ?? "biggest", Math.Clamp(at.x, 0, 1), Math.Clamp(at.y, 0, 1),
            pixels, colours, !e.TryGetProperty("front", out var f) || f.ValueKind != JsonValueKind.False);
    }

    /// <summary>The colour one character is drawn in, or null where it's blank.</summary>
    public uint? At(int x, int y)
    {
        if (y < 0 || y >= Pixels.Length || x < 0 || x >= Pixels[y].Length) return null;
        char c = Pixels[y][x];
        // '1' picks the first colour; digits past the colour list reuse the last one, and an empty
        // list draws nothing.
        return c == '.' ? null : Colours.Length == 0 ? null : Colours[Math.Min(c - '1', Colours.Length - 1)];
    }
}
