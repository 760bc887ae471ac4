using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>How the game says a course's turn layout: the handed word, the kind
/// names and the keywords.</summary>
public static class CourseWords
{
    /// <summary>The handed word for the way a course leans.</summary>
    public static string Handed(Course c) => Handed(c.Handed);
    /// <summary>
    /// A negative value reads as left, a positive one as right, and zero as even.
    /// </summary>
    public static string Handed(int handed) => handed < 0 ? GameText.Get("turns.handed.left")
        : handed > 0 ? GameText.Get("turns.handed.right") : GameText.Get("turns.handed.even");

    /// <summary>A kind's name, in the plural when there are more than one.</summary>
    public static string Kind(TurnKind kind, int n = 1) => kind switch
    {
        TurnKind.Switchbacks => GameText.Format("turns.kind.switchbacks", n),
        TurnKind.Hairpin => GameText.Format("turns.kind.hairpin", n),
        TurnKind.Shortcut => GameText.Format("turns.kind.shortcut", n),
        TurnKind.Banked => GameText.Format("turns.kind.banked", n),
        TurnKind.SBend => GameText.Format("turns.kind.s-bend", n),
        TurnKind.Downhill => GameText.Format("turns.kind.downhill", n),
        _ => GameText.Format("turns.kind.tight", n)
    };

    /// <summary>A kind's keyword.</summary>
    public static string Keyword(TurnKind kind) => kind switch
    {
        TurnKind.Switchbacks => "switchback",
        TurnKind.Hairpin => "hairpin",
        TurnKind.Shortcut => "shortcut",
        TurnKind.Banked => "banked-bend",
        TurnKind.SBend => "s-bend",
        TurnKind.Downhill => "downhill-bend",
        _ => "bends"
    };

    /// <summary>The single most characteristic element's description: the count
    /// with its kind's name ("8 switchbacks"), or null on a gentle course.</summary>
    public static string Signature(Course c) => CourseTurns.Signature(c) is { } sig ? Kind(sig.Kind, sig.Count) : null;

    /// <summary>The full tally, a line per kind, or the gentle word when the
    /// course has none.</summary>
    public static string List(Course c)
    {
        IReadOnlyList<CourseTurn> turns = CourseTurns.Of(c);
        var lines = new List<string>();
        foreach (TurnKind kind in System.Enum.GetValues<TurnKind>())
        {
            int n = turns.Count(t => t.Kind == kind);
            if (n > 0) lines.Add(Kind(kind, n));
        }
        // The lines follow the enum's order, the same order Signature picks from, so the signature
        // is always the first line.
        return lines.Count > 0 ? string.Join("\n", lines) : GameText.Get("turns.gentle");
    }

    /// <summary>The characteristic element, or the handed word alone on a
    /// gentle course.</summary>
    public static string Short(Course c) => Signature(c) ?? Handed(c);

    /// <summary>The handedness and the characteristic element in one line, or
    /// the handed word alone on a gentle course.</summary>
    public static string Line(Course c)
    {
        string s = Signature(c);
        return s == null ? Handed(c) : GameText.Format("turns.line", new KeywordArgs()
            .Set("handed", Handed(c)).Set("turn", s));
    }
}
