/*
 * Stores each value as a long scaled by 65536, so 1.5 is Raw 98304. Addition, subtraction and
 * comparison work on Raw directly. Multiplication and division widen to Int128, so the
 * intermediate product or shifted dividend cannot overflow before it is scaled back. Equality and
 * hashing also go through Raw, so two values are equal exactly when their bits match.
 */
namespace TorsaTec.Sim;

/// <summary>
/// The simulator's number: Q16.16 fixed point held in a long. Integer arithmetic only, so a race
/// replays bit for bit on every machine (RaceResult.Hash hashes <see cref="Raw"/>).
/// </summary>
public readonly struct Fix : IEquatable<Fix>, IComparable<Fix>
{
    public const int Shift = 16;

    public long Raw { get; }

    private Fix(long raw) => Raw = raw;

    public static readonly Fix Zero = new(0);
    public static readonly Fix One = new(1L << Shift);
    /// <summary>
    /// Raw 1 &lt;&lt; 15 = 32768, which is 0.5.
    /// </summary>
    public static readonly Fix Half = new(1L << (Shift - 1));

    public static Fix FromRaw(long raw) => new(raw);
    public static Fix FromInt(long n) => new(n << Shift);

    /// <summary>n / d, truncated toward zero.</summary>
    public static Fix Ratio(long n, long d) => new((long)(((Int128)n << Shift) / d));

    /// <summary>The whole part, rounded down.</summary>
    public int Floor => (int)(Raw >> Shift);

    public double ToDouble() => Raw / 65536.0;

    public static Fix Abs(Fix a) => a.Raw < 0 ? new(-a.Raw) : a;
    public static Fix Min(Fix a, Fix b) => a.Raw <= b.Raw ? a : b;
    public static Fix Max(Fix a, Fix b) => a.Raw >= b.Raw ? a : b;
    public static Fix Clamp(Fix v, Fix lo, Fix hi) => v.Raw < lo.Raw ? lo : v.Raw > hi.Raw ? hi : v;

    public static Fix operator +(Fix a, Fix b) => new(a.Raw + b.Raw);
    public static Fix operator -(Fix a, Fix b) => new(a.Raw - b.Raw);
    public static Fix operator -(Fix a) => new(-a.Raw);
    /// <summary>
    /// A raw product carries 32 fractional bits, and the arithmetic shift drops 16 of them,
    /// rounding down. For 1.5 * 2: 98304 * 131072 &gt;&gt; 16 = 196608, which is 3.0.
    /// </summary>
    public static Fix operator *(Fix a, Fix b) => new((long)(((Int128)a.Raw * b.Raw) >> Shift));
    /// <summary>
    /// The dividend is shifted up first so the quotient keeps 16 fractional bits. The integer
    /// division truncates toward zero, and a zero divisor throws.
    /// </summary>
    public static Fix operator /(Fix a, Fix b) => new((long)(((Int128)a.Raw << Shift) / b.Raw));
    /// <summary>
    /// An int factor needs no rescaling because only one operand carries the scale.
    /// </summary>
    public static Fix operator *(Fix a, int b) => new(a.Raw * b);
    public static Fix operator *(int a, Fix b) => new(a * b.Raw);
    public static Fix operator /(Fix a, int b) => new(a.Raw / b);

    public static bool operator ==(Fix a, Fix b) => a.Raw == b.Raw;
    public static bool operator !=(Fix a, Fix b) => a.Raw != b.Raw;
    public static bool operator <(Fix a, Fix b) => a.Raw < b.Raw;
    public static bool operator >(Fix a, Fix b) => a.Raw > b.Raw;
    public static bool operator <=(Fix a, Fix b) => a.Raw <= b.Raw;
    public static bool operator >=(Fix a, Fix b) => a.Raw >= b.Raw;

    public int CompareTo(Fix other) => Raw.CompareTo(other.Raw);
    public bool Equals(Fix other) => Raw == other.Raw;
    public override bool Equals(object? obj) => obj is Fix f && f.Raw == Raw;
    public override int GetHashCode() => Raw.GetHashCode();
    /// <summary>
    /// Uses invariant culture and at most three decimals, so the text is for display and loses
    /// precision.
    /// </summary>
    public override string ToString() => ToDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
