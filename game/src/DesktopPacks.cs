/*
 * Loads every pack file in the executable's folder named like the executable plus a suffix, sorted
 * by name, and logs whether each opened.
 */
using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Loads the extra .pck packs that sit beside the desktop game's executable, in name order.
/// </summary>
public partial class DesktopPacks : Node
{
    public override void _EnterTree()
    {
        // Runs only in exported builds, and never on the web.
        if (!OS.HasFeature("template") || OS.HasFeature("web")) return;
        var exe = OS.GetExecutablePath();
        var dir = exe.GetBaseDir();
        var main = exe.GetFile().GetBaseName();
        // For "Game.exe" this picks "Game.dlc.pck" but not "Game.pck"; matching ignores case,
        // while sorting is ordinal.
        var packs = DirAccess.GetFilesAt(dir).Where(f =>
            f.StartsWith(main + ".", StringComparison.OrdinalIgnoreCase) &&
            f.EndsWith(".pck", StringComparison.OrdinalIgnoreCase) &&
            !f.Equals(main + ".pck", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal);
        foreach (var pack in packs)
            if (ProjectSettings.LoadResourcePack(dir + "/" + pack)) GD.Print($"Loaded {pack}.");
            else GD.PushWarning($"{pack} beside the game didn't open; playing without what it holds.");
    }
}
