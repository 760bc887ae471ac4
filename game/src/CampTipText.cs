using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>The text of one tip: a title, its body, an optional foot line and accent colour, and an
/// optional builder for an extra control shown with it.</summary>
public readonly record struct CampTipText(string Title, string Body, string Foot = null, Color? Accent = null,
    Func<Control> Extra = null);
