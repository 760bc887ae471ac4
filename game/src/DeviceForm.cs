/*
 * Three device forms: Computer, Tablet and Phone, Computer being the default.
 */
namespace TorsaTec.Game;

public enum DeviceForm
{
    Computer,
    Tablet,
    Phone
}
