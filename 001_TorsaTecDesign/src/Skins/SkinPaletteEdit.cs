using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;
namespace TorsaTec.Design.Skins;
/// <summary>The palette file. Skins point at palettes by name; a palette no skin wants any more is just in the way. The same discipline
/// as the village's own names: removing one that's still used is refused, because every spot it changed would lose its colour.</summary>
public static class SkinPaletteEdit
{
	/// <summary>A name the game will take: lower case, the same rule the village's own names go by.</summary>
	static readonly Regex NameRule = new("^[a-z0-9][a-z0-9_-]*$");

	/// <summary>One thing that uses a palette and where, in words and as a path to reach it.</summary>
	public sealed record Use(string Key, string Name, string Where, JPath Path);
	/// <summary>Every place <paramref name="palette"/> is used: by every skin recipe that paints through it. The skin recipes are looked at as JSON: a
	/// palette's own table doesn't count as a use, and neither does a comment that merely names one.</summary>
	public static IReadOnlyList<Use> Uses(string text, string palette)
	{
		var uses = new List<Use>();
		var root = JsonNode.Parse(text, default, SkinBook.Options);
		// A missing or non-array "skins" gives no uses rather than failing; a missing root does
		// the same.
		var skins = root?["skins"] as JsonArray ?? [];
		for (int i = 0; i < skins.Count; i++)
		{
			var key = (string?)skins[i]?["key"] ?? "";
			// A skin without a name is shown by its key.
			var name = (string?)skins[i]?["name"] ?? key;
			Walk(skins[i], JPath.Of("skins", i), path => uses.Add(new(key, name, Where(path), path)));
		}
		return uses;

		/// <summary>A picture value is the palette's name behind an at sign.</summary>
		void Walk(JsonNode? node, JPath path, Action<JPath> found)
		{
			switch (node)
			{
				case JsonObject o:
					foreach (var (key, child) in o) Walk(child, path.Then(key), found);
					break;
				case JsonArray a:
					for (int i = 0; i < a.Count; i++) Walk(a[i], path.Then(i), found);
					break;
				// Only an exact "@" + palette string counts, so "@red" is not a use of "re" and a
				// bare "red" is not a use of "red".
				case JsonValue v when v.TryGetValue<string>(out var value) && value == "@" + palette:
					found(path);
					break;
			}
		}
	}
	/// <summary>How a use is named to the person removing something: the trail into the recipe past the skin itself, names as they are
	/// and positions counted from 1.</summary>
	static string Where(JPath path) => string.Join(" ", path.Steps.Skip(2).Select(s => s.Name ?? (s.Index + 1).ToString()));
	/// <summary>Whether the name is one the game takes, the same rule the village's own names go by: lower case, digits, - and _, starting with a letter or a digit.</summary>
	public static bool ValidName(string name) => NameRule.IsMatch(name);
	/// <summary>The name for a palette someone is making: what they asked for, made good (lower case, dashes for everything else), and numbered past anything
	/// already taken. <paramref name="taken"/> is every name there is, so a fresh one never stands on another.</summary>
	public static string Name(string wanted, IEnumerable<string> taken)
	{
		// Runs of other characters become one dash and outer dashes go, so "  My Red!! " becomes
		// "my-red".
		var fresh = Regex.Replace(wanted.Trim().ToLowerInvariant(), @"[^a-z0-9_-]+", "-").Trim('-');
		// An empty result or one starting with "_" gets a "palette" prefix, so "" gives "palette"
		// and "_x" gives "palette-x".
		if (fresh.Length == 0 || !char.IsLetterOrDigit(fresh[0])) fresh = "palette" + (fresh.Length > 0 ? "-" + fresh.TrimStart('-', '_') : "");
		var held = taken.ToHashSet();
		if (!held.Contains(fresh)) return fresh;
		// Numbering starts at 2: with "red" and "red-2" taken, this gives "red-3".
		int n = 2; while (held.Contains($"{fresh}-{n}")) n++;
		return $"{fresh}-{n}";
	}
	/// <summary>The palette file with one palette's slots put in — whether it's new or being changed. The file always has one (the defaults
	/// live there); one that doesn't yet is made from the file's own comment rules, so the comments stay.</summary>
	public static string Set(string text, string name, SkinRamp ramp)
	{
		if (!ValidName(name)) throw new FormatException($"\"{name}\" can't name a palette: use lower case letters, digits, - and _");
		var doc = JsoncDocument.Parse(text);
		// With no palettes table yet, the table is made with this palette as its only entry.
		if (doc.Find(JPath.Of("palettes")) == null) return JsoncEdit.Set(text, JPath.Of("palettes"), new JsonObject { [name] = ramp.ToJson() }, "skins");
		return JsoncEdit.Set(text, JPath.Of("palettes", name), ramp.ToJson());
	}
	/// <summary>The palette file without one palette . Refused while any skin still uses it: <paramref name="text"/> is the skin file too.</summary>
	public static string Remove(string text, string name)
	{
		var used = Uses(text, name);
		// Distinct names a skin once even when it uses the palette in several spots.
		if (used.Count > 0) throw new InvalidOperationException($"{name} is used by " + string.Join(", ", used.Select(u => u.Name).Distinct()) + ": change those first");
		return JsoncEdit.Remove(text, JPath.Of("palettes", name));
	}
	/// <summary>Another palette name for one: in the file, where the skins say it.</summary>
	public static string Rename(string text, string from, string to)
	{

		// Checked before validation, so renaming a name to itself never throws.
		if (from == to) return text;
		if (!ValidName(to)) throw new FormatException($"\"{to}\" can't name a palette: use lower case letters, digits, - and _");
		// The skins point at it by name: every one of them is pointed at the new name.
		var used = Uses(text, from);
		// The copy comes before the removal, so the slots are never absent from the file between
		// the two edits.
		text = JsoncEdit.CopyProperty(text, JPath.Of("palettes"), from, to);
		text = JsoncEdit.Remove(text, JPath.Of("palettes", from));
		foreach (var u in used) text = JsoncEdit.Set(text, u.Path, JsonValue.Create("@" + to));
		return text;
	}
}
