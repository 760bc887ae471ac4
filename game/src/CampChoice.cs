using System;
using System.Runtime.CompilerServices;

namespace TorsaTec.Game {
    /// <summary>One option on a camp menu: top line, optional hint.</summary>
    public sealed record CampChoice(string Label, string? Note = null) {
        /// <summary>Optional end-of-row badge.</summary>
        public CampChip? Headline { get; init; }

        /// <summary>Optional lead cost badge.</summary>
        public string? Cost { get; init; }

        /// <summary>Optional trailing block.</summary>
        public Func<Godot.Control?>? Detail { get; init; }
    }

    /// <summary>A badge's palette: body tone plus optional rim/spark/emphasis.</summary>
    public sealed record CampChip(string Text, Godot.Color Color, bool Gold = false, Career.SparkColor? Spark = null) {
        /// <summary>
        /// Set with an initializer or "with", not the constructor; left unset it stays false, so
        /// badges use the regular style.
        /// </summary>
        public bool Soft { get; init; }
        /// <summary>
        /// Null means no rim colour was given, unlike Color, which every badge must supply.
        /// </summary>
        public Godot.Color? Rim { get; init; }
    }
}
