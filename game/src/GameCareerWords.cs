using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>The game's glue into the kit's branching: registered when the game's
/// assembly loads, to kit code that owns no text of its own.</summary>
public sealed class GameCareerWords : ICareerWords
{
    /// <summary>
    /// This runs when the assembly loads, before any kit code can ask CareerText for words.
    /// </summary>
    [ModuleInitializer]
    internal static void Install() => CareerText.Words = new GameCareerWords();

    /// <summary>
    /// Every member defers to GameText, so the chosen language and the English fallback apply to
    /// kit text too.
    /// </summary>
    public string Find(string key) => GameText.Find(key);
    public string Find(string key, long n) => GameText.Find(key, n);
    public string Ordinal(long n) => GameText.Ordinal(n);
    public string List(IReadOnlyList<string> items, bool or) => GameText.List(items, or);
    public string Name(string kind, string key, string english) => GameText.Name(kind, key, english);
    public string Content(string key, string english) => GameText.Content(key, english);
}
