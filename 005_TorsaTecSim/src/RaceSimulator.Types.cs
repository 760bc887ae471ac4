/*
 * Holds a public forecast record and RaceSimulator's private nested types: a burn record, a
 * mutable per-skill slot and a flags enum.
 */
using System.Text.Json;

namespace TorsaTec.Sim;

public sealed record FiredUpForecast(int PerMille, int Rolled, string? CalmedBy, int From, int To);

public static partial class RaceSimulator
{
    private sealed partial record Trap;

    private readonly record struct SapBurn(int Until, Fix Burn, int From, int Key, bool Steal);

    private sealed class SkillSlot
    {
        public required SkillInfo Info;
        public Trigger When;
        public bool Ready;
        public int Used;
        public int CooldownTicks;
        public bool Shown;
        public bool[] Phases;
    }

    [Flags]
    private enum Immunities
    {
        None = 0,
        /// <summary>
        /// Each value is a power of two, so immunities combine by bitwise OR, and None means no
        /// bits are set.
        /// </summary>
        Daze = 1,
        Push = 2,
        Unsettle = 4,
    }
}
