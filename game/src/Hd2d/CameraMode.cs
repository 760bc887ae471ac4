using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>Dynamic track presentation is the shipped camera; hybrid is an HD-2D poster mode for the same gameplay stream.</summary>
public enum CameraMode
{
    /// <summary>The racetrack's own path, lateral bends, rises, and whip zoom.</summary>
    Dynamic,
    /// <summary>HD-2D poster: fractal/painted skybox + true-3D winding corridor + perspective horses.</summary>
    Hybrid,
    /// <summary>Opt-in SNES straight side view kept for the overlay A/B (not a third main camera).</summary>
    Side,
}
