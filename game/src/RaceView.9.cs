namespace TorsaTec.Game;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorsaTec.Sim;
using Godot;

public partial class RaceView : Godot.Node2D
{
    /// <summary>Where the track is looked at along x.</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct LookState
    {
        public float lookX;
    }

    /// <summary>A result with its ticks per second and the winner's time.</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ResultTiming
    {
        public RaceResult r;
        public double tps;
        public double winner;
    }
}
