// Stand-in for CanvasItem.OversamplingWithScale and its enum (engines newer than 4.4.1), which
// GodotSharp 4.4.1 lacks: whether a scaled item's text and fonts are drawn oversampled. Here the
// setting is kept as the item's metadata, read back by the getter; the 4.4 engine ignores it.
namespace Godot;

/// <summary>The values of CanvasItem.OversamplingWithScaleEnum.</summary>
public enum OversamplingWithScaleMode { Disabled, Enabled, EnabledIn2D }

public static class CanvasItemOversampling
{
    private static readonly StringName Meta = "oversampling_with_scale";

    /// <summary>The enum's values, as CanvasItem.OversamplingWithScaleEnum.X names them.</summary>
    public readonly struct Modes
    {
        public OversamplingWithScaleMode Disabled => OversamplingWithScaleMode.Disabled;
        public OversamplingWithScaleMode Enabled => OversamplingWithScaleMode.Enabled;
        public OversamplingWithScaleMode EnabledIn2D => OversamplingWithScaleMode.EnabledIn2D;
    }

    extension(CanvasItem)
    {
        public static Modes OversamplingWithScaleEnum => default;
    }

    extension(CanvasItem item)
    {
        public OversamplingWithScaleMode OversamplingWithScale
        {
            get => (OversamplingWithScaleMode)item.GetMeta(Meta, (int)OversamplingWithScaleMode.Disabled).AsInt32();
            set => item.SetMeta(Meta, (int)value);
        }
    }
}
