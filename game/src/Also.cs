namespace TorsaTec.Game;

/// <summary>Sets something up in line, where the launcher builds a node and hands it on.</summary>
internal static class AlsoExtension
{
    /// <summary>Runs the action on the value and gives the value back.</summary>
    public static T Also<T>(this T value, System.Action<T> action)
    {
        action(value);
        return value;
    }
}
