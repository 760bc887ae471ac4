/*
 * Three keyword styles: Inline, OnChip and Pill, with Inline the default.
 */
namespace TorsaTec.Game;

public enum KeywordStyle
{
    Inline,
    OnChip,
    Pill
}
