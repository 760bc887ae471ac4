using Godot;
using System;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>On-screen controls and titles over the race board.</summary>
public partial class Hud : CanvasLayer
{
	/// <summary>
	/// Playback multipliers, slowest first, so index 0 is normal speed.
	/// </summary>
	static readonly float[] Speeds = { 1f, 2f, 4f, 8f };
	public static readonly Color ShinyGold = new("f6e05e");
	/// <summary>
	/// A signature counts as shown only when the view shows it and the cutaway is not taking it; a
	/// null cutaway yields null, which is not true, so it never blocks.
	/// </summary>
	bool SignatureShown(int i) => _view.ShowsSignature(i) && _view.Cutaway?.Takes(i) != true;
}
