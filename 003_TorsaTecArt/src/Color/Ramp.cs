namespace TorsaTec.Art.Color;

/// <summary>An ordered set of colours, dark to light.</summary>
public sealed class Ramp
{
    private readonly Rgba[] _steps;

    public Ramp(IEnumerable<Rgba> steps) { _steps = steps.ToArray(); if (_steps.Length == 0) throw new ArgumentException("A ramp needs at least one colour."); }

    public int Count => _steps.Length;

    /// <summary>Clamped — past the ends returns the end, so a noise value can't index off the edge.</summary>
    public Rgba this[int i] => _steps[Math.Clamp(i, 0, _steps.Length - 1)];

    public IReadOnlyList<Rgba> Steps => _steps;

    public static Ramp Of(params string[] hex) => new(hex.Select(Rgba.Hex));

    /// <summary>Build a ramp from one base colour by rule, dark to light around it.
    ///
    /// <c>spread</c> is how far across the lightness range the steps go; <c>shift</c> is how far the hue turns
    /// toward the ends; <c>shadowHue</c> and <c>lightHue</c> are the hues the dark and light ends lean toward;
    /// <c>chromaDip</c> is how much saturation the extreme steps give up. Every step is snapped with
    /// <see cref="Rgba.Ds15" />.</summary>
    public static Ramp Build(Rgba baseColour, int steps = 6, double spread = 0.62, double shift = 0.22, double shadowHue = 285, double lightHue = 95, double chromaDip = 0.45)
    {
        var b = Oklab.From(baseColour);
        var o = new List<Rgba>();
        for (var i = 0; i < steps; i++)
        {
            // With 6 steps, t runs -1, -0.6, -0.2, 0.2, 0.6, 1.
            var t = steps == 1 ? 0 : (double)i / (steps - 1) * 2 - 1; // -1 .. +1, dark to light
            // The light side moves less: at t = 1 lightness rises by 0.31, while at t = -1 it
            // falls by about 0.38. Clamping to 0.08..0.97 can give equal end steps.
            var lightness = Math.Clamp(b.L + t * spread * (t > 0 ? 0.5 : 0.62), 0.08, 0.97);
            var hue = Toward(b.H, t < 0 ? shadowHue : lightHue, Math.Abs(t) * shift);
            // The middle steps, |t| < 0.5, get 12% more chroma; the ends lose up to 45%.
            var chroma = b.C * (1 - chromaDip * Math.Pow(Math.Abs(t), 1.6)) * (Math.Abs(t) < 0.5 ? 1.12 : 1);
            o.Add(Oklab.FromLch(lightness, chroma, hue).ToRgba().Ds15());
        }

        return new(o);
    }

    /// <summary><inheritdoc cref="Build(Rgba, int, double, double, double, double, double)" /> — a hex string.</summary>
    public static Ramp Build(string baseHex, int steps = 6, double spread = 0.62, double shift = 0.22) => Build(Rgba.Hex(baseHex), steps, spread, shift, 285, 95, 0.45);

    /// <summary>A longer version of the same ramp: its steps unchanged, with <c>darker</c> shades added below
    /// the darkest and <c>lighter</c> shades above the lightest, each one lightness step further out and
    /// snapped with <see cref="Rgba.Ds15" />.</summary>
    public Ramp Extend(int darker, int lighter = 0)
    {
        var b = _steps.Select(Oklab.From).ToArray();
        // The average lightness gap between steps, at least 0.05. A single colour uses 0.08.
        var step = b.Length > 1 ? Math.Max(0.05, (b[^1].L - b[0].L) / (b.Length - 1)) : 0.08;
        var lo = b[0];
        var hi = b[^1];
        // Darkest first, so the result stays ordered dark to light.
        var below = Enumerable.Range(1, darker).Reverse().Select(k => Oklab.FromLch(Math.Max(0.1, lo.L - (step * k)), lo.C * Math.Pow(0.85, k), Toward(lo.H, 285, 0.12 * k)).ToRgba().Ds15());
        var above = Enumerable.Range(1, lighter).Select(k => Oklab.FromLch(Math.Min(0.97, hi.L + (step * k)), hi.C * Math.Pow(0.8, k), Toward(hi.H, 95, 0.12 * k)).ToRgba().Ds15());
        return new(below.Concat(_steps).Concat(above));
    }

    /// <summary>Every step snapped with <see cref="Rgba.Ds15" />.</summary>
    public Ramp Ds15() => new(_steps.Select(s => s.Ds15()));

    public Ramp Slice(int from, int count) => new(_steps.Skip(from).Take(count));

    /// <summary>Move a hue angle a fraction of the way towards a target, the short way round the wheel.</summary>
    public static double Toward(double h, double target, double amount) { var d = ((target - h + 540) % 360) - 180; return (h + (d * amount) + 360) % 360; }

    public override string ToString() => string.Join(" ", _steps.Select(s => s.ToHex()));
}
