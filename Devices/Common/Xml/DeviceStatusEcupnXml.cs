/*
 * Immutable type/text pair for one ECU part-number entry, created by DeviceStatusXml.ECUPN. The
 * pair holds values exactly as given, null included.
 */
namespace Devices.Common.Xml
{
    using global::Devices.Common.Xml.Interfaces;
    using global::Devices.Common.Xml;

    
    public class DeviceStatusECUPNXml : IDeviceStatusECUPNXml
    {
        private string _type;
        private string _text;

        public DeviceStatusECUPNXml(string type, string text)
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
