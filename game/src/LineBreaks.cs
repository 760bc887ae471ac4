using System;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>
/// Where text may break across lines. Text with spaces breaks only at
/// spaces; text without them breaks between wide-script characters,
/// honouring the characters that may not start or end a line.
/// </summary>
public static class LineBreaks
{
	/// <summary>
	/// Closing punctuation, small kana and prolonged-sound marks that must stay on the end of the
	/// previous line.
	/// </summary>
	private const string NoStart = "、。，．,.!?！？：；:;）)」』】〕〉》〙〗｝]}ー〜…‥ぁぃぅぇぉっゃゅょゎァィゥェォッャュョヮヵヶ々・”’゛゜";
	/// <summary>
	/// Opening brackets and quotes that must stay with the following character.
	/// </summary>
	private const string NoEnd = "（(「『【〔〈《〘〖｛[{“‘";

	/// <summary>
	/// Splits one run of text into the units a line can break between.
	/// </summary>
	public static List<string> Units(string run)
	{
		var units = new List<string>();
		var start = 0;
		for (var i = 1; i < run.Length; i++)
		{
			if (CanBreak(run[i - 1], run[i]))
			{
				units.Add(run.Substring(start, i - start));
				start = i;
			}
		}
		// Empty input yields no units rather than one empty unit.
		if (run.Length > 0)
		{
			units.Add(run.Substring(start));
		}
		return units;
	}

	/// <summary>
	/// Breaks <paramref name="text"/> into two lines that each fit
	/// <paramref name="width"/> as measured by <paramref name="wide"/>,
	/// choosing the breaking whose longer line is shortest. Null when no
	/// breaking fits.
	/// </summary>
	public static string? TwoLines(string text, float width, Func<string, float> wide)
	{
		string? best = null;
		// Starting at MaxValue lets the first fitting breaking always win.
		var smallest = float.MaxValue;
		foreach (var (upper, lower) in Breaks(text.Trim()))
		{
			var line = Math.Max(wide(upper), wide(lower));
			// Strict less-than keeps the earliest breaking among equally long ones.
			if (line <= width && line < smallest)
			{
				smallest = line;
				best = $"{upper}\n{lower}";
			}
		}
		return best;
	}

	private static bool CanBreak(char before, char after)
	{
		// A break needs a wide character on at least one side, so runs of narrow letters stay
		// whole.
		return (Wide(before) || Wide(after))
			&& !NoStart.Contains(after)
			&& !NoEnd.Contains(before)
			&& !char.IsLowSurrogate(after);
	}

	private static bool Wide(char c) => c is >= '\u3000' and <= '\u30FF'
		or >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF'
		or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';

	/// <summary>
	/// Every two-line breaking of a trimmed <paramref name="t"/>: at each
	/// space when it has any, skipping breakings with a blank half, and
	/// otherwise between each pair of break units.
	/// </summary>
	internal static IEnumerable<(string Upper, string Lower)> Breaks(string t)
	{
		if (t.Contains(' '))
		{
			// With spaces present, only spaces are break points; wide-character units are not
			// considered.
			for (var i = t.IndexOf(' '); i >= 0; i = t.IndexOf(' ', i + 1))
			{
				var upper = t[..i].TrimEnd();
				var lower = t[(i + 1)..].TrimStart();
				// Adjacent spaces can leave one half blank after trimming; such breakings are
				// skipped.
				if (upper.Length > 0 && lower.Length > 0)
				{
					yield return (upper, lower);
				}
			}
			yield break;
		}
		var at = 0;
		var units = Units(t);
		// Stops one short of the last unit so the lower line is never empty.
		for (var i = 0; i < units.Count - 1; i++)
		{
			at += units[i].Length;
			yield return (t[..at], t[at..]);
		}
	}
}
