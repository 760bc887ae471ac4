using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// What an egg looks like: the sprite cell it is drawn with, and the colour of its spots.
/// </summary>
/// <param name="Cell">The egg sprite cell.</param>
/// <param name="Spots">The colour the spots are shown in.</param>
public readonly record struct EggLook(int Cell, Godot.Color Spots);
