/*
 * Seven land kinds, Ledge through River, numbered from zero in order.
 */
namespace TorsaTec.Art.Dressing;

public enum LandKind
{
    Ledge,
    Rise,
    Dip,
    Pond,
    Scree,
    Lake,
    River,
}
