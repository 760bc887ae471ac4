using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Art.Dressing;

/// <summary>The JSON stored with baked scenery: the key format, the course, the scenery key, the code, and the
/// node and triangle counts.</summary>
public sealed record SceneryManifest(int Format, string Course, string Key, string Code, int Nodes, long Triangles)
{
    /// <summary>Camel-case property names, indented output.</summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Null when the value isn't valid JSON, lacks a course or a key, or has a format other than
    /// <see cref="SceneryKey.Format" />.</summary>
    public static SceneryManifest Read(string json)
    {
        try
        {
            var m = JsonSerializer.Deserialize<SceneryManifest>(json, Options);
            // Missing JSON properties deserialise as null or zero, so this check also rejects a
            // manifest with no course, no key or no format.
            return m is { Course.Length: > 0, Key.Length: > 0 } && m.Format == SceneryKey.Format ? m : null;
        }
        catch (JsonException) { return null; }
    }
}
