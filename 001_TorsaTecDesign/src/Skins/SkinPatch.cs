using System.Text.Json.Nodes;

namespace TorsaTec.Design.Skins;

/// Skin patches: document-level JSON merge (RFC 7396) with null removal. Applying a
/// patch never touches the recipe - the entry keeps its theme - and where the patch changes the
/// outfits, which names the result keeps is the exact NAMING path.
public static class SkinPatch
{
	/// RFC 7396 merge-patch of one node. The document is the patch target: whatever the object does
	/// not name is left alone, like the parts the patch lists.
	public static JsonNode? Merge(JsonNode? target, JsonNode? patch)
	{
		// A non-object patch replaces the target outright; cloning keeps the result from sharing
		// nodes with the patch.
		if (patch is not JsonObject p) return patch?.DeepClone();
		// The target is cloned, never edited, and a non-object target is discarded in favour of an
		// empty object.
		var result = target is JsonObject o ? o.DeepClone().AsObject() : [];
		foreach (var (key, value) in p)
			if (value is null) result.Remove(key);
			else result[key] = Merge(result[key], value);
		return result;
	}

	/// <summary>The inverse of <see cref="Merge(JsonNode, JsonNode)"/> for our documents: the smallest patch
	/// that carries <paramref name="from"/> into <paramref name="to"/>, null where nothing needs saying.
	/// Objects descend so recipe patches stay minimal; everything else follows the skin's own value
	/// comparison, so "the same colour" here means what the engine calls the same colour.</summary>
	public static JsonObject? Diff(JsonObject from, JsonObject to)
	{
		var d = new JsonObject();
		foreach (var (key, _) in from)
			if (!to.ContainsKey(key)) d[key] = null;
		foreach (var (key, toValue) in to)
		{
			var fromValue = from[key];
			if (fromValue is JsonObject fo && toValue is JsonObject to2)
			{
				if (Diff(fo, to2) is { } sub) d[key] = sub;
			}
			else if (!from.ContainsKey(key) || !Same(fromValue, toValue)) d[key] = toValue?.DeepClone();
		}
		// Identical documents give null rather than an empty patch, which is why nested objects
		// with no change are omitted.
		return d.Count == 0 ? null : d;
	}

	/// <summary>
	/// Values compare by serialized text, so property order and number spelling count as
	/// differences: 1 and 1.0 differ.
	/// </summary>
	public static bool Same(JsonNode? a, JsonNode? b) => (a?.ToJsonString() ?? "null") == (b?.ToJsonString() ?? "null");
}
