/*
 * Adds three init-only values to the nested DockGeo record struct, plus a Deconstruct that hands
 * out all twelve of its values in a fixed order, so one tuple assignment or positional pattern can
 * unpack the whole struct.
 */
using Godot;
using System;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    private readonly partial record struct DockGeo : IEquatable<DockGeo>
    {
        public float SmallX { get; init; }
        public Rect2 Places { get; init; }
        public float PlaceGap { get; init; }

        /// <summary>
        /// Callers bind outputs by position, so moving two float parameters would still compile but
        /// give each caller the wrong values.
        /// </summary>
        public void Deconstruct(out float K, out Rect2 Ribbon, out float Pad, out float Sp, out Vector2 Big, out float BigD, out float SmallD, out float SmallY, out float Step, out float SmallX, out Rect2 Places, out float PlaceGap)
        {
            // The out parameters share the members' names, so this. is needed to read the members.
            K = this.K;
            Ribbon = this.Ribbon;
            Pad = this.Pad;
            Sp = this.Sp;
            Big = this.Big;
            BigD = this.BigD;
            SmallD = this.SmallD;
            SmallY = this.SmallY;
            Step = this.Step;
            SmallX = this.SmallX;
            Places = this.Places;
            PlaceGap = this.PlaceGap;
        }
    }
}
