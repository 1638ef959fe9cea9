/*
 * Read-only view of a device's part numbers, serial, firmware, DAQ mode and license, with
 * IDatabaseInfoXml entries held in a dictionary keyed by int.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface IDeviceInfoXml
    {
        string Version { get; }
        string MarketingPartNumber { get; }
        string BasePartNumber { get; }
        string SerialNumber { get; }
        string FirmwareVersion { get; }
        Dictionary<int, IDatabaseInfoXml> Databases { get; }
        string DAQMode { get; }
        ILicenseXml License { get; }
    }
}
