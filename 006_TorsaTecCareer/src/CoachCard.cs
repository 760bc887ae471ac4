using System.Globalization;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A coach: a legend's training, as one character's talent sand. SPECIES:STAT:STARS[:APT:STARS] — his
/// stat to Th stars up to STARS, and his Th aptitude up to STARS. Sand metered (TRAINER_SKILL.md): the
/// stat RISES by X, the aptitude by X/2, however high the base. He's read at the HALL, at his gate; his
/// trait spends on the RACE (the Trait pass, and the Fear pass behind Corsage).
/// </summary>
public sealed record CoachCard(
    ulong Seed,
    string Racer,
    string Species,
    CoachLessons Teaches,
    bool Shiny = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Skills = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] HallWin[]? BigWins = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CoachCard[]? Mentors = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SignatureLevel = null)
{
    /// <summary>
    /// Left out of the JSON when no loan is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CoachLoan? Loan { get; init; }

    /// <summary>The mentors he brings, empty when he brings none.</summary>
    [JsonIgnore] public IReadOnlyList<CoachCard> MentorList => Mentors ?? Array.Empty<CoachCard>();

    /// <summary>
    /// Only seed and racer are compared, so two records differing in teachings still match.
    /// </summary>
    public bool Is(HallEntry h) => h.Seed == Seed && h.Racer == Racer;
    public bool Same(CoachCard other) => other.Seed == Seed && other.Racer == Racer;

    /// <summary>SPECIES:STAT:STARS[:APT:STARS].</summary>
    public static CoachCard Parse(string text, ContentPack pack)
    {
        // Splitting on ':' leaves three parts for a plain coach and five with an aptitude; four or
        // six parts fail here.
        string[] p = text.Split(':');
        if (p.Length != 3 && p.Length != 5)
            throw new ArgumentException($"A coach is SPECIES:STAT:STARS[:APTITUDE:STARS], not '{text}'");
        Species species = pack.Species.FirstOrDefault(s => s.Key == p[0])
            ?? throw new ArgumentException($"There's no species '{p[0]}'.");
        // Enum.TryParse also accepts numbers that name no member, such as "7"; IsDefined turns
        // those away so only a named stat is taken.
        if (!Enum.TryParse(p[1], true, out Stat stat) || !Enum.IsDefined(stat))
            throw new ArgumentException($"'{p[1]}' isn't a stat (speed, stamina, power, guts, focus).");
        Apt? apt = null;
        int aptStars = 0;
        if (p.Length == 5)
        {
            apt = Apts.Parse(p[3]) ?? throw new ArgumentException($"'{p[3]}' isn't an aptitude ({string.Join(", ", Apts.All.Select(a => Apts.Key(a)))}).");
            aptStars = Stars(p[4]);
        }
        // Seed stays 0 and Racer is the species key; ParseSet sets the seed afterwards, and a
        // mentor keeps 0.
        return new CoachCard(0, species.Key, species.Key, new CoachLessons(stat, Stars(p[2]), apt, aptStars, null));
    }

    /// <summary>One or two coaches — SPECIES:STAT:STARS[+SPECIES2:STAT2:STARS2], joined with +.</summary>
    public static CoachCard[] ParseSet(string spec, ContentPack pack)
    {
        // An empty spec still splits into one part, which Parse then rejects as a wrong shape.
        string[] coaches = spec.Split('+');
        if (coaches.Length > CoachRules.Slots)
            throw new ArgumentException($"--coach takes {CoachRules.Slots} coaches at most, joined with +");
        // The index c numbers the coaches, so the first gets seed 1 and the second seed 2; Same
        // and Is match on seed plus racer, which keeps two coaches of one species apart.
        return coaches.Select((g, c) =>
        {
            // Mentors follow their coach after '/', so "a:speed:2/b:guts:1" gives one coach
            // bringing one mentor.
            string[] cards = g.Split('/');                       // COACH/MENTOR/MENTOR — the mentors are his own
            // A coach plus at most two mentors, so three parts at most.
            if (cards.Length > 1 + 2)
                throw new ArgumentException($"--coach: a coach brings {2} mentors at most ({g})");
            CoachCard[] mentors = cards.Skip(1).Select(m => Parse(m, pack)).ToArray();
            // With no mentors the field stays null, which the JSON writer leaves out; MentorList
            // turns it into an empty list.
            return Parse(cards[0], pack) with { Seed = (ulong)(c + 1), Mentors = mentors.Length == 0 ? null : mentors };
        }).ToArray();
    }

    internal static int Stars(string s)
    {
        // NumberStyles.None rejects signs, spaces and separators, so only bare digits pass; "+2"
        // or " 2" fail before the 1-3 range check.
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int v) || v is < 1 or > 3)
            throw new ArgumentException($"'{s}' isn't 1-{3} stars.");
        return v;
    }
}

/// <summary>
/// One scholar's reach on his pupil: the raise he's OWED under the cap his hall wins allow (the rest —
/// STARS - Start — keeps, and pays off the day his pupil can hold the cap). The player's own numbers when
/// only Start is set — coaching programmes him exactly as an inheritance does (COACHING.md). Start is kept
/// for the report and a round-trip; Visit is the title's drills, Event the skill's mid-race raise.
/// </summary>
public sealed record AptitudeSteps(
    int Start,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Visit = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Event = 0)
{
    /// <summary>What a hall win lets him KEEP: Start + Event. The race APPLIES it once Start is won.</summary>
    [JsonIgnore] public int Capped => Start + Event;
    /// <summary>The player's number — Start + Visit + Event, Visit defaulting to 0.</summary>
    [JsonIgnore] public int Total => Start + Visit + Event;
}

/// <summary>One member of the household: the scholar, or — when lent — the RACER whose name the table
/// shows, bringing his own cards (COACHING.md, The households).</summary>
public sealed record CoachMember(int Place, CoachCard Card, CoachCard? Of)
{
    /// <summary>Whether he's lent — a mentor standing in for the scholar he came with.</summary>
    public bool Mentor => Of != null;
}

/// <summary>One aptitude the player's shelf programmes: the household's STEPS on it (two on the bench are
/// ×2/3 each — COACHING.md, To be taught), its level at his race, and the teachers, annotated — the hall
/// wins his hall cards carry, and the skills programmed the same way.</summary>
public sealed record CoachedAptitude(Apt Aptitude, int Stars, int Steps, IReadOnlyList<CoachMember> Teachers);
