/*
 * Read-only slot state: number, enabled flag, file ID, best-match flag and the slot's
 * IFileSlotDataXml.
 */
namespace Devices.Common.Xml.Interfaces
{
    public interface IFileSlotXml
    {
        int Number { get; }
        bool Enabled { get; }
        int FileID { get; }
        bool IsBestMatch { get; }
        IFileSlotDataXml FileSlotData { get; }
    }
}
