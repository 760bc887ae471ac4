namespace TorsaTec.Sim;

/// <summary>Skill-grade handling, shared by the point sim and the position sim.</summary>
public static class Grades
{
    // One movement multiplier per grade, in grade order.
    static readonly Fix[] Movement = [Fix.Ratio(104, 100), Fix.Ratio(100, 100), Fix.Ratio(97, 100),
        Fix.Ratio(94, 100), Fix.Ratio(91, 100), Fix.Ratio(88, 100), Fix.Ratio(85, 100), Fix.Ratio(80, 100)];

    /// <summary>
    /// The grade's underlying value is the array index, so a value outside 0-7 throws instead of
    /// being clamped.
    /// </summary>
    public static Fix MovementMultiplier(Grade g) => Movement[(int)g];

    /// <summary>
    /// Matching ignores case and surrounding spaces, and a numeric string parses even when no grade
    /// has that value.
    /// </summary>
    public static Grade Parse(string s) => Enum.Parse<Grade>(s.Trim(), true);

    /// <summary>The better of two grades (lower index).</summary>
    public static Grade Better(Grade a, Grade b) => a <= b ? a : b;

    /// <summary>Moves a grade the given number of steps toward the lowest index, kept
    /// within the grades there are.</summary>
    public static Grade Shift(Grade g, int steps) => (Grade)Math.Clamp((int)g - steps, 0, Movement.Length - 1);
}
