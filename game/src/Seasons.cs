/*
 * Maps career turns to months and months to seasons, and builds one cached colour-grading material
 * per season for canvas items. MonthOf feeds Of, whose result picks the material from Grade.
 */
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// Months and the weather: each of the camp's pictures graded to its
/// month — foliage turns and falls, the ground takes the first snow —
/// shared everywhere the screen is made.
/// </summary>
public static class Seasons
{
    /// <summary>
    /// Filled lazily by Grade, so each season's material is built once and then shared by every
    /// caller.
    /// </summary>
    private static readonly Dictionary<Season, ShaderMaterial> Grades = new();

    public static int MonthOf(CareerContent content, int turn)
    {
        var rules = content.Rules;
        // Clamped to at least 1 so that a zero TurnsPerYear cannot divide by zero.
        int perYear = System.Math.Max(1, rules.TurnsPerYear);
        // A turn before 1, or past the last configured year, gives month 0, and Of treats month 0
        // as summer.
        if (turn < 1 || (turn - 1) / perYear >= rules.Years.Length)
            return 0;

        // With 24 turns a year, turn 5 gives (4 % 24) / 2 = 2, then % 12 = 2, then +1, so month 3.
        return ((turn - 1) % perYear) / 2 % 12 + 1; // two turns to a month
    }

    public static Season Of(int month) => month switch
    {
        3 or 4 or 5 => Season.Spring,
        0 or 6 or 7 or 8 => Season.Summer,
        9 or 10 or 11 => Season.Autumn,
        _ => Season.Winter,
    };

    public static ShaderMaterial Grade(Season season)
    {
        if (Grades.TryGetValue(season, out var grade))
            return grade;

        // The shader branches on the enum's integer value: 3 snows, 2 turns foliage to autumn
        // colours, 0 lifts greens slightly, and any other value warms the tint. The leafy weight
        // measures how far green exceeds red and blue.
        grade = new ShaderMaterial { Shader = new Shader { Code = GradeShader } };
        grade.SetShaderParameter("season", (int)season);
        return Grades[season] = grade;
    }

    private const string GradeShader = """
        shader_type canvas_item;
        uniform int season = 1;
        void fragment() {
            vec4 c = texture(TEXTURE, UV) * COLOR;
            vec3 col = c.rgb;
            float leafy = clamp((col.g - max(col.r, col.b)) * 5.0, 0.0, 1.0);
            float lum = dot(col, vec3(0.3, 0.59, 0.11));
            if (season == 3) {
                vec3 snow = mix(vec3(0.58, 0.66, 0.84), vec3(0.97, 0.98, 1.0), smoothstep(0.22, 0.62, lum));
                col = mix(col, snow, leafy * 0.93);
                col = mix(col, col * vec3(0.9, 0.95, 1.08) + vec3(0.06), (1.0 - leafy) * 0.7);
            } else if (season == 2) {
                vec3 a = mix(vec3(0.46, 0.14, 0.10), vec3(0.86, 0.42, 0.13), smoothstep(0.14, 0.42, lum));
                a = mix(a, vec3(1.0, 0.8, 0.34), smoothstep(0.45, 0.78, lum));
                col = mix(col, a, leafy * 0.88);
            } else if (season == 0) {
                col = mix(col, col * vec3(0.98, 1.07, 0.96) + vec3(0.02, 0.02, 0.0), leafy);
            } else {
                col = col * vec3(1.05, 1.02, 0.92);
            }
            COLOR = vec4(col, c.a);
        }
        """;
}
