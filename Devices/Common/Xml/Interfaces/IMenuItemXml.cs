/*
 * Read-only menu entry: an int item code and its text.
 */
namespace Devices.Common.Xml.Interfaces
{
    public interface IMenuItemXml
    {
        int ItemEnum { get; }
        string Text { get; }
    }
}
