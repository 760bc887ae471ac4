using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>One partner on the pre-race stage (V1.7): bond before and after,
/// gauge colour, an optional role colour, and whether to show a Talk hint.</summary>
public sealed record StagePartner(Species Species, string Name, float BondBefore, float BondAfter, Color Gauge, bool Hint, Color? Role = null, bool Gold = false);
