using System.Text.Json;

namespace TorsaTec.Career;

public sealed record CoachBorrowed(int Slot, CoachCard Card);

/// <summary>How coach loans cross between players: a card or its lessons as compact JSON,
/// read back to nothing when the text is empty or malformed.</summary>
public static class CoachLoans
{
    /// <summary>
    /// Copies the career save settings so loans read and write fields the same way saves do, but on
    /// one line so the text stays compact.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new(CareerRun.SaveOptions) { WriteIndented = false };

    public const int Most = 1;

    /// <summary>Whether a card is some other trainer's coach on loan.</summary>
    public static bool Borrowed(this CoachCard? card) => card?.Loan is not null;

    /// <summary>One card, unlent: the thing that crosses.</summary>
    public static string Wire(CoachCard card) => JsonSerializer.Serialize(card with { Loan = null }, Options);

    /// <summary>
    /// Reads a card back, or null when the text is empty or malformed; a broken wire is never
    /// thrown to the caller.
    /// </summary>
    public static CoachCard? Read(string? wire)
    {
        // Empty or null text means nothing was sent; it returns null before the parser can throw.
        if (string.IsNullOrEmpty(wire)) return null;
        // A literal "null" in the text also comes back as null, so callers get null for every
        // unreadable wire.
        try { return JsonSerializer.Deserialize<CoachCard>(wire, Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>The lessons alone, as they cross.</summary>
    public static string Wire(CoachLessons lessons) => JsonSerializer.Serialize(lessons, Options);

    /// <summary>
    /// Same rules as reading a card: null for empty or malformed text.
    /// </summary>
    public static CoachLessons? ReadLessons(string? wire)
    {
        if (string.IsNullOrEmpty(wire)) return null;
        try { return JsonSerializer.Deserialize<CoachLessons>(wire, Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>Two cards are the same when their unlent wire forms match byte for byte.</summary>
    public static bool Same(CoachCard a, CoachCard b) => Wire(a) == Wire(b);

    /// <summary>The lessons a trainer grants, picked for the stat and aptitude the horse
    /// page has open.</summary>
    public static CoachLessons Picked(CareerContent content, TorsaTec.Sim.ContentPack pack,
        HallEntry h, Stat stat, Apt? aptitude, string favourite)
    {
        // Grades come from the pack in play, so the same hall entry can pick different lessons
        // under a different pack.
        var grades = content.GradesFor(pack);
        return CoachTeaching.Pick(content.Coaches, h.StatList,
            CoachPicks.FinalGrades(h, grades),
            CoachPicks.OwnGrades(h, grades), stat, aptitude, favourite,
            h.SkillList, pack);
    }

    /// <summary>The card a horse reads as with a coach's lessons in it, built as a lent card.
    /// This is the loan (<see cref="Take"/>) without the owner.</summary>
    public static CoachCard Lent(CareerContent content, TorsaTec.Sim.ContentPack pack,
        HallEntry h, CoachLessons lessons) =>
        CoachPicks.Card(content, h with { Teaches = lessons }, pack, mentors: true);

    /// <summary>The loan as it goes to a roster: the lent card with the loan and its owner.</summary>
    public static CoachCard Take(CoachCard lent, long loan, string owner) => lent with { Loan = new CoachLoan(loan, owner) };
}
