using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Everything a <see cref="KeywordCard"/> draws, for the host that wants the
/// card drawn rather than seated: the results page floats these over its own page.</summary>
public sealed record KeywordCardContent(
    string Term,
    Color Edge,
    string? Num = null,
    string? About = null,
    string? Line = null,
    KeywordArgs? Args = null,
    IReadOnlyList<string>? Links = null,
    string? LinksLabel = null);
