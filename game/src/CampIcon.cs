/*
 * Eight named camp icons; None is the zero value and default.
 */
namespace TorsaTec.Game;

public enum CampIcon
{
    None,
    Train,
    Rest,
    Picnic,
    Skills,
    Races,
    Back,
    Center
}
