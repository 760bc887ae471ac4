using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// Measures the seconds the current save has actually been played. It only counts while the
/// game runs and can be set from a save (spec §47.3). It is installed once.
/// </summary>
public partial class PlayClock : Node
{
    /// <summary>
    /// Accumulated in frame deltas; Set replaces it whole, so a loaded save's time continues from
    /// its stored value.
    /// </summary>
    public static double Seconds { get; private set; }
    private static bool _installed;

    public static void Install(Node parent)
    {
        // Guards against a second node, which would add every frame's delta twice.
        if (_installed) { return; }
        _installed = true;
        // Pausable means the clock stops while the tree is paused, so paused time is not counted.
        parent.AddChild(new PlayClock { Name = nameof(PlayClock), ProcessMode = ProcessModeEnum.Pausable });
    }

    /// <summary>Sets the clock to a save's seconds (the copied clock opening a copied save).</summary>
    public static void Set(double seconds) => Seconds = seconds;

    public override void _Process(double delta) => Seconds += delta;
}
