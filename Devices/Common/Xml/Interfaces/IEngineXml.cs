/*
 * Read-only engine name and ECU type, with a list of IECUXml entries.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface IEngineXml
    {
        string EngineName { get; }
        string ECUType { get; }
        IList<IECUXml> ECUs { get; }
    }
}
