using System.Text.Json;

namespace TorsaTec.Career;

/// <summary>
/// Rank points: a career value, a goal value and points per race grade.
/// </summary>
public sealed record RankPointRules(int Career = 0, int Goal = 0, Dictionary<string, int>? Grades = null)
{
    /// <summary>
    /// Unknown, null or missing grades all give zero points, never an exception.
    /// </summary>
    public int ForGrade(string? grade) =>
        grade is not null && Grades?.TryGetValue(grade, out var pts) == true ? pts : 0;
}
