/*
 * Describes what a coach teaches: a stat with its stars, and optionally an aptitude with its own
 * stars and a favourite. Valid checks those ranges, and Text builds display text through
 * CareerText.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

public sealed record CoachLessons(
    Stat Stat,
    int StatStars,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Apt? Aptitude = null,
    int AptitudeStars = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Favourite = null)
{
    /// <summary>
    /// One to three stat stars, and one to three aptitude stars with an
    /// aptitude or none without.
    /// </summary>
    [JsonIgnore]
    public bool Valid =>
        StatStars is >= 1 and <= 3 &&
        Enum.IsDefined(Stat) &&
        (Aptitude is { } apt
            ? Enum.IsDefined(apt) && AptitudeStars is >= 1 and <= 3
            : AptitudeStars == 0);

    /// <summary>
    /// Uses the aptitude text key only when Aptitude is set. Otherwise AptitudeStars is left out of
    /// the text entirely.
    /// </summary>
    [JsonIgnore]
    public string Text => Aptitude is { } apt
        ? CareerText.Format(
            "coaches.lessons-apt",
            ("stat", Stat), ("stars", StatStars), ("apt", Apts.Shown(apt)),
            ("aptStars", AptitudeStars))
        : CareerText.Format(
            "coaches.lessons",
            ("stat", Stat), ("stars", StatStars));
}
