/*
 * Eleven camp row choices: five numbered spots, then six named ones.
 */
namespace TorsaTec.Game;

public enum CampRowChoice
{
    Spot0,
    Spot1,
    Spot2,
    Spot3,
    Spot4,
    Rest,
    Picnic,
    Shop,
    Race,
    Center,
    Train
}
