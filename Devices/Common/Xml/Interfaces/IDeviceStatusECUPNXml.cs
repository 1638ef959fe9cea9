/*
 * Read-only type and text pair for one ECUPN entry of IDeviceStatusXml.
 */
namespace Devices.Common.Xml.Interfaces
{
    public interface IDeviceStatusECUPNXml
    {
        string Type { get; }
        string Text { get; }
    }
}
