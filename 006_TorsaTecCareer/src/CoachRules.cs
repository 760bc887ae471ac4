/*
 * Holds a career's coach rule sections, each of which may be null. For derives the rules in force
 * for a start: with sparks off it takes start and visits from the before section, and with either
 * spark flag off it drops signatures. The defaulted properties hand back fresh records for missing
 * sections, so Check can read them without null tests. Check gathers messages instead of throwing,
 * and rechecks the before-merged rules under a "before: " prefix.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A career's coach rules: lessons, starting kit, visits, chemistry,
/// signature inheritance, and the rules that stood before.
/// </summary>
public sealed record CoachRules(
    CoachLessonRules? Lessons = null,
    CoachStartRules? Start = null,
    CoachVisitRules? Visits = null,
    ChemistryRules? Chemistry = null,
    CoachRules? Before = null,
    CoachSignatureRules? Signatures = null)
{
    public const int Slots = 2;

    public const int Mentors = 2;

    /// <summary>
    /// Stars run from one to this. Lesson stat thresholds hold MaxStars - 1 values because the
    /// first star needs no threshold, while start.stat holds one value per star.
    /// </summary>
    public const int MaxStars = 3;

    /// <summary>Nothing on.</summary>
    public static readonly CoachRules None = new(null, null, null, null, null);

    /// <summary>
    /// The rules for this career start. Without sparks, <c>before</c>'s
    /// start and visits stand in for the coach's own; without sparks or
    /// without signature sparks, the signature rules are dropped.
    /// </summary>
    public CoachRules For(CareerStart start)
    {
        var rules = this;

        // A section that before leaves null keeps the current one. Clearing Before means calling
        // For again on the result won't swap a second time.
        if (start.NoSparks && Before is { } earlier)
        {
            rules = this with
            {
                Start = earlier.Start ?? Start,
                Visits = earlier.Visits ?? Visits,
                Before = null,
            };
        }
        // Runs after the swap, so a no-sparks career never keeps signatures. A copy is made only
        // when there is something to drop.
        if (start.NoSparks || start.NoSignatureSparks)
        {
            if (rules.Signatures is not null)
            {
                rules = rules with { Signatures = null };
            }
        }
        return rules;
    }

    /// <summary>The signature rules, when they're on.</summary>
    [JsonIgnore]
    public CoachSignatureRules? GreenRules =>
        Signatures is { On: true } signatures ? signatures : null;

    /// <summary>
    /// Check tests nothing unless both lessons and start are set.
    /// </summary>
    [JsonIgnore]
    public bool On => Lessons is not null && Start is not null;

    [JsonIgnore]
    public CoachLessonRules LessonRules => Lessons ?? new CoachLessonRules();

    [JsonIgnore]
    public CoachStartRules StartRules => Start ?? new CoachStartRules();

    /// <summary>The visits, defaulted.</summary>
    [JsonIgnore]
    public CoachVisitRules VisitRules => Visits ?? new CoachVisitRules();

    /// <summary>The chemistry, defaulted.</summary>
    [JsonIgnore]
    public ChemistryRules ChemistryRule => Chemistry ?? new ChemistryRules();

    /// <summary>
    /// The problems found in these rules; none when the coach is off.
    /// Those of <c>before</c> are checked too, under their own heading.
    /// </summary>
    public IReadOnlyList<string> Check()
    {
        var found = new List<string>();
        if (On)
        {
            var lessons = LessonRules;
            var start = StartRules;
            var stars = lessons.StatStars ?? Array.Empty<int>();
            if (stars.Length != MaxStars - 1)
            {
                found.Add(
                    $"lessons.statStars has {stars.Length} values, not {MaxStars - 1} " +
                    "(the second and third stars' thresholds)");
            }
            // Each non-rising pair adds its own message. For example, [5, 5, 3] reports "must
            // rise" twice as well as the wrong count.
            for (var step = 1; step < stars.Length; step++)
            {
                if (stars[step] <= stars[step - 1])
                {
                    found.Add("lessons.statStars must rise");
                }
            }
            // Grade names match ignoring case. A single entry can fail both tests and add two
            // messages.
            foreach (var (name, count) in lessons.AptitudeStars ?? new())
            {
                if (!Enum.TryParse<Grade>(name, true, out _))
                {
                    found.Add($"lessons.aptitudeStars: no grade '{name}'");
                }
                if (count is < 1 or > MaxStars)
                {
                    found.Add($"lessons.aptitudeStars.{name} {count} is outside 1-{MaxStars}");
                }
            }
            if ((lessons.AptitudeStars?.Count ?? 0) == 0)
            {
                found.Add("lessons.aptitudeStars is empty: no aptitude could be taught");
            }
            var stat = start.Stat;
            // A null array gives a null length, which is not equal to 3, so it lands here and the
            // rise test below never indexes null.
            if (stat?.Length != MaxStars)
            {
                found.Add($"start.stat needs {MaxStars} values (one, two and three stars)");
            }
            else if (stat.Any(v => v < 0) || stat[1] < stat[0] || stat[2] < stat[1])
            {
                found.Add("start.stat must be 0 or more and rise with the stars");
            }
            var steps = start.Steps ?? Array.Empty<int>();
            if (steps.Length == 0)
            {
                found.Add("start.steps is empty");
            }
            if (steps.Any(v => v < 1))
            {
                found.Add("start.steps' thresholds are at least 1 star");
            }
            for (var step = 1; step < steps.Length; step++)
            {
                if (steps[step] <= steps[step - 1])
                {
                    found.Add("start.steps must rise");
                }
            }
            if (start.Cap == Grade.G)
            {
                found.Add("start.cap G would let no step through");
            }
            // A missing visits or chemistry section is checked as its default record.
            found.AddRange(VisitRules.Check());
            found.AddRange(ChemistryRule.Check());
            if (Signatures is not null)
            {
                found.AddRange(Signatures.Check());
            }
            if (Before is { } earlier)
            {
                // For reads only one level of before, so a deeper one is reported.
                if (earlier.Before is not null)
                {
                    found.Add("before can't hold a before of its own");
                }
                // Builds the same merge For makes, so the before rules are checked as a no-sparks
                // career would run them. Because stand has no Before, the recursion stops after
                // one level.
                var stand = this with
                {
                    Start = earlier.Start ?? Start,
                    Visits = earlier.Visits ?? Visits,
                    Before = null,
                };
                found.AddRange(stand.Check().Select(p => "before: " + p));
            }
        }
        return found;
    }
}
