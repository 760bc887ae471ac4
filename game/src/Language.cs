using System;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>
/// A language and its pluralization rules, each expressed as a function from
/// a count to a CLDR plural category (`"one"`, `"two"`, `"few"`, `"many"`,
/// `"other"`).
///
/// `Ready` marks a language as fully usable; `Forms` lists the categories
/// its rules can return.
/// </summary>
public sealed record Language(string Code, string Name, Func<long, string> Cardinal,
	Func<long, string> Ordinal)
{
	/// <summary>
	/// Whether this language is ready to be offered.
	/// </summary>
	public bool Ready { get; init; }

	/// <summary>Language code, e.g. "en" or "zh-Hant".</summary>
	public string Code { get; init; } = Code;

	/// <summary>
	/// Display name shown to the player, in the language itself.
	/// </summary>
	public string Name { get; init; } = Name;

	/// <summary>
	/// CLDR cardinal plural rule: maps a count to its plural category.
	/// </summary>
	public Func<long, string> Cardinal { get; init; } = Cardinal;

	/// <summary>
	/// CLDR ordinal plural rule (1st/2nd/3rd/...): maps a position to its
	/// plural category.
	/// </summary>
	public Func<long, string> Ordinal { get; init; } = Ordinal;

	/// <summary>
	/// Plural categories this language's rules can return, as CLDR spells them.
	/// </summary>
	public IReadOnlyList<string> Forms { get; init; } = ["one", "other"];

	/// <summary>
	/// Returns the code, so logging or formatting a Language prints only its code.
	/// </summary>
	public override string ToString() => Code;
}
