namespace TorsaTec.Design.Skins;

/// <summary>
/// One finding about a skin: its kind, whether it is bad, a picture, a line of text and, where it
/// has them, the colours to show.
/// </summary>
public sealed record SkinFlag(SkinFlagKind Kind, bool Bad, string Picture, string Text, uint[]? Swatches = null);
