using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Game;

public static class Languages
{
	public static readonly Language English = new Language("en", "English",
			Cardinal: n => n == 1 ? "one" : "other",
			Ordinal: n => { var h = (int)(n % 100); var u = (int)(n % 10);
				// Positions 11, 12 and 13 end in 1, 2 and 3 yet take "other": 21 is "one", 111 is
				// "other", 112 is "other", 23 is "few".
				return u == 1 && h != 11 ? "one"
					: u == 2 && h != 12 ? "two"
					: u == 3 && h != 13 ? "few" : "other"; })
		with { Forms = ["one", "two", "few", "other"], Ready = true };

	public static readonly Language Spanish = new Language("es-419", "Español (Latinoamérica)",
			Cardinal: n => n == 1 ? "one" : n != 0 && n % 1000000 == 0 ? "many" : "other",
			Ordinal: n => "other")
		with { Forms = ["one", "many", "other"], Ready = true };

	public static readonly Language Portuguese = new Language("pt-BR", "Português (Brasil)",
			Cardinal: n => n is 0 or 1 ? "one"
				: n % 1000000 == 0 ? "many" : "other",
			Ordinal: n => "other")
		with { Forms = ["one", "many", "other"], Ready = true };

	public static readonly Language French = new Language("fr", "Français",
			Cardinal: n => n is 0 or 1 ? "one"
				: n % 1000000 == 0 ? "many" : "other",
			Ordinal: n => n == 1 ? "one" : "other")
		with { Forms = ["one", "many", "other"], Ready = true };

	public static readonly Language Japanese = new Language(
			"ja", "日本語", Cardinal: n => "other", Ordinal: n => "other")
		with { Forms = ["other"], Ready = true };

	public static readonly Language Korean = new Language(
			"ko", "한국어", Cardinal: n => "other", Ordinal: n => "other")
		with { Forms = ["other"], Ready = true };

	public static readonly Language ChineseTraditional = new Language(
			"zh-Hant", "繁體中文", Cardinal: n => "other", Ordinal: n => "other")
		with { Forms = ["other"], Ready = true };

	public static readonly Language ChineseSimplified = new Language(
			"zh-Hans", "简体中文", Cardinal: n => "other", Ordinal: n => "other")
		with { Forms = ["other"], Ready = true };

	/// <summary>
	/// A pseudo-locale with English rules, reachable through Find but not
	/// part of All.
	/// </summary>
	public static readonly Language Pseudo = English with
	{
		Code = "qps",
		Name = "[Strétçhéd]"
	};

	/// <summary>
	/// Every offered language, English first.
	/// </summary>
	public static readonly Language[] All = [English, Spanish, Portuguese, French, Japanese, Korean,
		ChineseTraditional, ChineseSimplified];

	/// <summary>
	/// Resolves a code to a Language, ignoring case; null if unknown.
	/// </summary>
	public static Language? Find(string code)
	{
		// Checked before All because Pseudo is kept out of All.
		if (code.Equals(Pseudo.Code, StringComparison.OrdinalIgnoreCase))
		{
			return Pseudo;
		}

		return All.FirstOrDefault(l =>
			code.Equals(l.Code, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Picks the offered Language for a locale code.
	/// Chinese reads as Simplified unless a TW, HK, MO or Hant subtag asks
	/// for Traditional. Falls back to English.
	/// </summary>
	public static Language ForLocale(string locale, IEnumerable<Language> offered)
	{
		// Both separators are accepted, so "zh_TW" and "zh-Hant-HK" split the same way, and '.' and
		// '@' also split off an encoding or modifier suffix; the primary subtag is always parts[0].
		var parts = locale.Split('_', '-', '.', '@');
		var primary = parts[0].ToLowerInvariant();
		// Any later subtag counts, so the script tag and region may come in either order after the
		// language.
		var region = parts.Skip(1).Any(p =>
			p.ToUpperInvariant() is "TW" or "HK" or "MO" or "HANT");
		var shown = primary switch
		{
			"es" => Spanish, "pt" => Portuguese, "fr" => French,
			"ja" => Japanese, "ko" => Korean,
			"zh" => region ? ChineseTraditional : ChineseSimplified,
			_ => English,
		};
		// A mapped language that is not offered falls back to English, not to a related language.
		return offered.Contains(shown) ? shown : English;
	}

	/// <summary>
	/// Whether the player is likely in mainland China: Simplified Chinese is
	/// shown, or the locale carries a CN subtag.
	/// </summary>
	public static bool LikelyMainlandChina(string locale, Language shown)
	{
		// Simplified Chinese alone is enough, whatever the locale says.
		if (shown == ChineseSimplified)
		{
			return true;
		}
		// Also splits on '.' and '@' so an encoding or modifier suffix such as "zh_CN.UTF-8" still
		// leaves "CN" as its own part.
		return locale.Split('_', '-', '.', '@').Skip(1).Any(p => p.Equals("CN",
			StringComparison.OrdinalIgnoreCase));
	}
}
