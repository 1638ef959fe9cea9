/*
 * Read-only type, manufacturer, model and subtype strings for one customization.
 */
namespace Devices.Common.Xml.Interfaces
{
    public interface ICustomizationXml
    {
        string Type { get; }
        string Manufacturer { get; }
        string Model { get; }
        string Subtype { get; }
    }
}
