/*
 * Read-only type and text pair for one ECU, listed by IEngineXml and ITransmissionXml.
 */
namespace Devices.Common.Xml.Interfaces
{
    public interface IECUXml
    {
        string Type { get; }
        string Text { get; }
    }
}
