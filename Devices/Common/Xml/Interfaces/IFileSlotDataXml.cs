/*
 * Read-only name, checksum, software level and description for the data of one file slot.
 */
namespace Devices.Common.Xml.Interfaces
{
    public interface IFileSlotDataXml
    {
        string Name { get; }
        int Checksum { get; }
        string SoftwareLevel { get; }
        IFileDescriptionXml FileDescription { get; }
    }
}
