/*
 * Immutable type/text pair for one ECU part-number entry, with the same shape as
 * DeviceStatusECUPNXml. Values are stored exactly as given, null included.
 */
namespace Devices.Common.Xml
{
    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class VehicleInfoECUPNXml : IVehicleInfoECUPNXml
    {
        private string _type;
        private string _text;

        public VehicleInfoECUPNXml(string type, string text)
        {
            _type = type;
            _text = text;
        }

        public string Type
        {
            get { return _type; }
        }

        public string Text
        {
            get { return _text; }
        }
    }
}
