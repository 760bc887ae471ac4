namespace TorsaTec.Game;

/// <summary>What a trainer's name may hold: letters of any script, digits, spaces and - ' . _,
/// and something besides spaces. Names are printed through the text markup, so its brackets and
/// braces, like any other sign, are refused.</summary>
public static class NameRules
{
    public static bool Allowed(string name)
    {
        var trimmed = name.Trim();
        return trimmed.Length > 0 && trimmed.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '\'' or '.' or '_');
    }
}
