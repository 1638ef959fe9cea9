/*
 * Names database kinds by ushort code, with UNKNOWN set to the largest ushort value.
 */
namespace Devices.Common.Xml.Interfaces
{
    public enum DatabaseType : ushort
    {
        DTC = 0x0,
        DIESEL_TRUCK = 0x1,
        GAS_TRUCK = 0x2,
        GAS_CAR = 0x3,
        DISPLAY = 0x0A,
        UNKNOWN = 0xffff
    }
}
