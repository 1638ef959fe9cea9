/*
 * Holds one deserialized DeviceInformation document and exposes its fields as strings and a
 * license object. Parse must run first. Until it succeeds, every string getter returns empty and
 * License returns null. Each getter walks the chain document, Device, element and stops at the
 * first null level, so a partial document never throws here. Parse does not catch deserialization
 * errors; malformed XML surfaces as the XmlSerializer exception.
 */
namespace Devices.Common.Xml
{
    using System.Collections.Generic;

    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class DeviceInfoXml : IDeviceInfoXml
    {
        /// <summary>
        /// Set only by Parse. A null or empty input to Parse leaves the previously parsed document
        /// in place.
        /// </summary>
        private DeviceInformation _deviceInfo;

        /// <summary>
        /// Returns true when deserialization produced a document. Returns false for null or empty
        /// input without touching the stored state.
        /// </summary>
        public bool Parse(string xml)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(xml))
            {
                _deviceInfo = XMLFileInteractions<DeviceInformation>.GetXMLObjectsFromString(xml);

                ret = _deviceInfo != null;
            }
            return ret;
        }

        public string Version
        {
            get 
            {
                string ret = "";
                if (_deviceInfo != null && _deviceInfo.Version != null)
                {
                    ret = _deviceInfo.Version;
                }
                return ret;
            } 
        }

        public string MarketingPartNumber
        {
            get 
            {
                string ret = "";
                // Each level is checked in order because any element may be missing from the XML.
                // When Device is absent, for example, every Device-based getter yields an empty
                // string.
                if (_deviceInfo != null && _deviceInfo.Device != null && _deviceInfo.Device.MarketPartNum != null)
                {
                    ret = _deviceInfo.Device.MarketPartNum.Text;
                }
                return ret;
            }
        }

        public string BasePartNumber
        {
            get 
            {
                string ret = "";
                if (_deviceInfo != null && _deviceInfo.Device != null && _deviceInfo.Device.BasePartNum != null)
                {
                    ret = _deviceInfo.Device.BasePartNum.Text;
                }
                return ret;
            }
        }

        public string SerialNumber
        {
            get 
            {
                string ret = "";
                if (_deviceInfo != null && _deviceInfo.Device != null && _deviceInfo.Device.SerialNum != null)
                {
                    ret = _deviceInfo.Device.SerialNum.Text;
                }
                return ret;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                string ret = "";
                if (_deviceInfo != null && _deviceInfo.Device != null && _deviceInfo.Device.FirmwareVersion != null)
                {
                    ret = _deviceInfo.Device.FirmwareVersion.Text;
                }
                return ret;
            }
        }

        public Dictionary<int, IDatabaseInfoXml> Databases
        {
            get { return null; }
        }

        public string DAQMode
        {
            get
            {
                string ret = "";
                if (_deviceInfo != null && _deviceInfo.Device != null && _deviceInfo.Device.DaqMode != null)
                {
                    ret = _deviceInfo.Device.DaqMode.Text;
                }
                return ret;
            }
        }

        /// <summary>
        /// Builds a new LicenseXml on each read. Returns null only when the Licenses element is
        /// absent. When Licenses is present, a missing or unparsable count becomes 0.
        /// </summary>
        public ILicenseXml License
        {
            get 
            {
                ILicenseXml ret = null;

                if (_deviceInfo != null && _deviceInfo.Device != null && _deviceInfo.Device.Licenses != null)
                {
                    int creditsAvailable = 0;
                    int creditsUsed = 0;

                    if (_deviceInfo.Device.Licenses.CreditsAvailable != null)
                    {
                        if (_deviceInfo.Device.Licenses.CreditsAvailable.Number != null)
                        {
                            // TryParse leaves the value 0 on failure. For example,
                            // CreditsAvailable "25" and CreditsUsed "abc" produce LicenseXml(25,
                            // 0).
                            if (!int.TryParse(_deviceInfo.Device.Licenses.CreditsAvailable.Number, out creditsAvailable))
                            {
                                creditsAvailable = 0;
                            }
                        }
                    }

                    if (_deviceInfo.Device.Licenses.CreditsUsed != null)
                    {
                        if (_deviceInfo.Device.Licenses.CreditsUsed.Number != null)
                        {
                            if (!int.TryParse(_deviceInfo.Device.Licenses.CreditsUsed.Number, out creditsUsed))
                            {
                                creditsUsed = 0;
                            }
                        }
                    }

                    ret = new LicenseXml(creditsAvailable, creditsUsed);
                }

                return ret;
            }
        }
    }
}
