/*
 * Three group shapes: Line, Clump and Patch, numbered 0 to 2.
 */
namespace TorsaTec.Art.Dressing;

public enum GroupShape
{
    Line,
    Clump,
    Patch,
}
