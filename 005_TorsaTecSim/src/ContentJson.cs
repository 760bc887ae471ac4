using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

/// <summary>
/// WhenWritingDefault leaves out zero, false and null values on write, so a read must tolerate
/// missing keys. Enum names are camelCase in both directions.
/// </summary>
public static class ContentJson
{
    /// <summary>
    /// One options instance for every file: camelCase keys, enums by name, `//` comments
    /// and trailing commas allowed, indented output.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
