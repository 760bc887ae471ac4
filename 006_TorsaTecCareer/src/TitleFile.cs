/*
 * Holds a set of title rules together in one record.
 */
namespace TorsaTec.Career;

/// <summary>
/// Built without an argument, Titles is null, not empty.
/// </summary>
public sealed record TitleFile(TitleRule[] Titles = null!);
