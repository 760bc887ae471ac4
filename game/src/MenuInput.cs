using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Shared input state for the menu screens: when the mouse last moved, so a screen can tell
/// pointer use apart from keyboard/gamepad browsing.
/// </summary>
public static class MenuInput
{
    /// <summary>When the mouse last moved, in engine milliseconds (<see cref="Time.GetTicksMsec"/>).</summary>
    internal static ulong LastMotion;

    /// <summary>Whether the mouse moved within the last quarter second.</summary>
    public static bool PointerMoved => Time.GetTicksMsec() - LastMotion < 250;
}
