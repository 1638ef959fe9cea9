/*
 * Read-only device status: vehicle OEM, VIN, year and body, the status as both text and int, and
 * ECUPN entries.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface IDeviceStatusXml
    {
        int Number { get; }
        string OEM { get; }
        string VIN { get; }
        int Year { get; }
        string Body { get; }
        string Status { get; }
        int StatusEnum { get; }
        IList<IDeviceStatusECUPNXml> ECUPN { get; }
    }
}
