using Godot;

namespace TorsaTec.Game;

/// <summary>A personality: every color, the font faces and the shape
/// language that the interface draws with.</summary>
public sealed record CareerSkin(string Key, string Name)
{
    // The frame.
    /// <summary>The window plate fill.</summary>
    public Color WindowFill { get; init; }
    /// <summary>The beveled frame's dark edge.</summary>
    public Color FrameDark { get; init; }
    /// <summary>The beveled frame's lit edge.</summary>
    public Color FrameLight { get; init; }
    /// <summary>The frame's mid tone.</summary>
    public Color FrameMid { get; init; }
    /// <summary>A recessed field inside a window.</summary>
    public Color Inset { get; init; }

    // Text, and the one accent.
    /// <summary>Primary text color.</summary>
    public Color Ink { get; init; }
    /// <summary>De-emphasized text color.</summary>
    public Color Muted { get; init; }
    /// <summary>The skin's one non-semantic content accent.</summary>
    public Color Accent { get; init; }
    /// <summary>Ink that sits ON <see cref="Accent"/>.</summary>
    public Color OnAccent { get; init; }

    // Semantic performance colors.
    /// <summary>Gold: a first place.</summary>
    public Color First { get; init; }
    /// <summary>Silver: a second place.</summary>
    public Color Silver { get; init; }
    /// <summary>Bronze: a third place.</summary>
    public Color Bronze { get; init; }
    /// <summary>Success.</summary>
    public Color Good { get; init; }
    /// <summary>Warn: stressed but still alive.</summary>
    public Color Warn { get; init; }
    /// <summary>Failure.</summary>
    public Color Bad { get; init; }

    /// <summary>The skin's face for the Display role - empty means the
    /// default.</summary>
    public string Display { get; init; } = "";
    /// <summary>The skin's face for the Label role - empty means the
    /// default.</summary>
    public string Label { get; init; } = "";
    /// <summary>The skin's medium-emphasis face for the LabelSemi role -
    /// empty means the default.</summary>
    public string LabelSemi { get; init; } = "";
    /// <summary>The skin's numeral face - empty means the default.</summary>
    public string Data { get; init; } = "";
    /// <summary>The skin's medium-weight numeral face - empty means the
    /// default.</summary>
    public string DataMedium { get; init; } = "";

    // The skin's shape language - the same elements on every window.
    /// <summary>Max glyphs per text line before wrapping.</summary>
    public int LineTrim { get; init; }
    /// <summary>True draws the diagonal card-edge pixels.</summary>
    public bool Pixel { get; init; }
    /// <summary>The skin's light flag.</summary>
    public bool Light { get; init; }
    /// <summary>Corner radius in pixels (0 for squared shapes).</summary>
    public int Radius { get; init; }
    /// <summary>Window frame thickness in pixels.</summary>
    public int Border { get; init; }
    /// <summary>Optional accent stripe along one edge (null for none).</summary>
    public Side? Stripe { get; init; }
    /// <summary>The stripe's thickness in pixels.</summary>
    public int StripeWidth { get; init; }
    /// <summary>The stripe's color.</summary>
    public Color StripeColor { get; init; }
    /// <summary>Drop-shadow offset toward the bottom-right; 0 draws none.</summary>
    public int Shadow { get; init; }
    /// <summary>A shear applied to window plates; 0 lays flat.</summary>
    public float Skew { get; init; }
}
