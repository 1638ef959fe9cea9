/*
 * Read-only transmission ECU type and IECUXml list, shaped like IEngineXml without a name.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface ITransmissionXml
    {
        string ECUType { get; }
        IList<IECUXml> ECUs { get; }
    }
}
