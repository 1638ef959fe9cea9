/*
 * Lists the kinds of work a device step can perform.
 */
namespace Ignition.Core.Interfaces
{
    public enum DeviceActions
    {
        Read,
        Install,
        Wait,
        Talk,
        Open,
        Download,
        Delete
    }
}
