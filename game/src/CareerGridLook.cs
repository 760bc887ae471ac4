using System.Globalization;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// The part of the grid the flavour text cannot carry. Grades and load, and the
// word that says why they differ from the ones beside them - a highlight
// without one is a colour you must already know.
public static class CareerGridLook {
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  public static readonly RunningStyle[] Styles = PaddockText.BackToFront;

  public static string StyleTip(ContentPack pack, StyleGrades grades,
      RunningStyle style, RunningStyle runs) {
    var g = grades.For(style);
    // Best is the lowest grade among all styles, so a tie leaves several styles worded as best.
    var best = Styles.Min(grades.For);
    // The full word, like the heads: the abbreviation read as nothing at all.
    var name = PaddockText.StyleName(style);
    // Keeps the first character as given and lowercases the rest, which needs a name at least one
    // character long.
    name = name[..1] + name[1..].ToLowerInvariant();
    var line = GameText.Format(g == best ? "grid.style.best" : "grid.style.other",
      new KeywordArgs()
        .Set("style", name, Tone.Plain)
        .Set("grade", g.ToString(), Tone.Plain)
        .Set("focus", pack.Tuning.Aptitude.Style[(int)g].ToString(Inv),
          Tone.Plain));
    // The running-style words are appended only to the style that is actually run.
    return style == runs ? line + " " + GameText.Get("grid.style.runs") : line;
  }

  /// <summary>A slot's grade and its heart cost, the same two facts the
  /// tooltip gives - here in the corner where the eye already is.</summary>
  public static string Paddock(ContentPack pack, Grade g) => GameText.Format(
    "grid.paddock", new KeywordArgs()
      .Set("grade", g.ToString(), Tone.Plain)
      .Set("focus", pack.Tuning.Aptitude.Style[(int)g].ToString(Inv),
        Tone.Plain));

  /// <summary>What follows the two values when the label prints both on one
  /// line: a space, then the localized grid words.</summary>
  public static string GridWords => " " + GameText.Get("grid.words");
}
