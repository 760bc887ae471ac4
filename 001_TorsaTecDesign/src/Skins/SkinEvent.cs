using System.Globalization;
using System.Text.Json;

namespace TorsaTec.Design.Skins;

/// <summary>
/// An event the service runs for a while: a window of the calendar a count
/// stands on, known by its key - the achievements point at the key.
/// </summary>
public sealed record SkinEvent(string Key, string Name, DateOnly From, DateOnly To)
{
    /// A race or a win counts for it when it fell inside its window.
    public bool Holds(string date) =>
        DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly day) && day >= From && day <= To;

    public static SkinEvent Read(JsonElement e)
    {
        // The key is read first so that the later error messages can name the event.
        string key = SkinRecipe.Str(e, "key") ?? throw new FormatException("an event needs a key");
        DateOnly From = Day("from"), To = Day("to");
        // A one-day event has the same start and end; only an end before the start is refused.
        if (To < From) throw new FormatException($"event {key} ends before it starts");
        // With no name the key stands in for it.
        return new SkinEvent(key, SkinRecipe.Str(e, "name") ?? key, From, To);

        DateOnly Day(string field)
        {
            string? text = SkinRecipe.Str(e, field);
            // Days must be exact yyyy-MM-dd in the invariant culture, the same form Holds reads
            // hall dates in.
            return text is not null && DateOnly.TryParseExact(text, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
                ? day : throw new FormatException(
                    $"event {key}: \"{field}\" is a day, yyyy-MM-dd");
        }
    }
}
