using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>One racer on screen, drawn from a frame of the simulation.</summary>
public partial class RacerNode : Node2D
{
    /// <summary>What a move actually did to whoever it landed on, worked out when the move itself was.</summary>
    public enum Outcome
    {
        /// <summary>It struck, and did something.</summary>
        Hit,

        /// <summary>It struck and did nothing.</summary>
        Miss,

        /// <summary>Its target got out of the way of it.</summary>
        Block,

        /// <summary>Its target shrugged it off.</summary>
        Protect,

        /// <summary>Its target took it and used it.</summary>
        Absorb,

        /// <summary>Something took its effect for its own.</summary>
        Copy,
    }

    /// <summary>The kinds of ability a racer can show.</summary>
    private enum AbilityKind
    {
        /// <summary>
        /// Own is the default value of AbilityKind. It is a different thing from the nested enum
        /// named Own, so write Own.Rows or AbilityKind.Own in full to make clear which is meant.
        /// </summary>
        Own,
        Rush,
        Pass,
        Heal,
        Terrain,
        Contact,
        Aura,
        Guard,
        Focus,
        Power,
        Pinch,
        Items,
    }

    /// <summary>What a racer's feet throw up from the ground.</summary>
    private enum Kick
    {
        /// <summary>
        /// Dust is the default value of Kick, so an unset kick shows as dust.
        /// </summary>
        Dust,
        Splash,
        Wind,
        Grit,
        Grass,
        Mud,
        Sand,
        Ice,
        Embers,
        Marsh,
        Puddle,
    }

    /// <summary>The small floating effects drawn around a racer.</summary>
    private enum Mote
    {
        /// <summary>
        /// Flame is the default value of Mote.
        /// </summary>
        Flame,
        Leaf,
        Bubble,
        Spark,
        Anger,
        Swirl,
        Shield,
    }

    /// <summary>The state of a racer's own ability.</summary>
    private enum Own
    {
        /// <summary>
        /// Rows is the default value of Own.
        /// </summary>
        Rows,
        Thrown,
        Spent,
        Back,
    }

    /// <summary>The particles a racer leaves behind.</summary>
    private enum Trail
    {
        /// <summary>
        /// None comes first, so it is the default value of Trail, and a field that is never set
        /// leaves no trail.
        /// </summary>
        None,
        Ember,
        Droplet,
        Spark,
        Leaf,
        Frost,
        Bubble,
        Wisp,
        Glitter,
        Pebble,
        Feather,
        Flame,
        Smoke,
        Steel,
        Heat,
    }
}
