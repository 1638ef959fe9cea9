/*
 * Turns a deserialized DeviceStatus document into one object per vehicle. Every vehicle object
 * shares the document's OEM string. The static Parse is the entry point. Each resulting instance
 * reads its VehicleSlot on demand: strings fall back to empty and numbers to 0 when an element is
 * missing or unparsable. The ECU part-number list is built once, on first access, and cached.
 */
namespace Devices.Common.Xml
{
    using System;
    using System.Collections.Generic;

    using global::Devices.Common.Xml.Interfaces;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Models;

    
    public class DeviceStatusXml : IDeviceStatusXml
    {
        private string _oem;

        /// <summary>
        /// May be null. Each getter checks it before reading nested elements.
        /// </summary>
        private VehicleSlot _vehicle;

        /// <summary>
        /// Null until ECUPN is first read. After that read, the same list instance is returned, so
        /// changes a caller makes to it persist.
        /// </summary>
        private List<IDeviceStatusECUPNXml> _deviceStatusECUPNXmlList;

        /// <summary>
        /// Returns null, not an empty list, when the input is null or empty, deserializes to null,
        /// or has no vehicles. Callers must null-check the result.
        /// </summary>
        public static IList<IDeviceStatusXml> Parse(string xml)
        {
            IList<IDeviceStatusXml> ret = null;
            if (!string.IsNullOrEmpty(xml))
            {
                var deviceStatus = XMLFileInteractions<DeviceStatus>.GetXMLObjectsFromString(xml);

                if (deviceStatus != null)
                {
                    if (deviceStatus.Vehicles != null)
                    {
                        if (deviceStatus.Vehicles.Count > 0)
                        {
                            ret = new List<IDeviceStatusXml>();

                            foreach (VehicleSlot vehicle in deviceStatus.Vehicles)
                            {
                                // The OEM comes from the document root, so every vehicle in one
                                // result reports the same OEM.
                                ret.Add(new DeviceStatusXml(deviceStatus.OEM, vehicle));
                            }
                        }
                    }
                }
            }
            return ret;
        }

        public DeviceStatusXml(string oem, VehicleSlot vehicle)
        {
            _oem = oem;
            _vehicle = vehicle;
            _deviceStatusECUPNXmlList = null;
        }

        /// <summary>
        /// Parses the Number attribute string, so "12" gives 12, while a missing attribute or "x"
        /// gives 0.
        /// </summary>
        public int Number
        {
            get
            {
                int ret = 0;
                if (_vehicle != null && _vehicle.Number != null)
                {
                    if (!int.TryParse(_vehicle.Number, out ret))
                    {
                        ret = 0;
                    }
                }
                return ret; 
            }
        }

        public string OEM
        {
            get
            {
                string ret = "";
                if (_oem != null)
                {
                    ret = _oem;
                }
                return ret;
            }
        }

        public string VIN
        {
            get
            {
                string ret = "";
                if (_vehicle != null && _vehicle.Vin != null)
                {
                    ret = _vehicle.Vin.Text;
                }
                return ret;
            }
        }

        /// <summary>
        /// Parses the Text of the Year element rather than an attribute. A missing element or
        /// non-numeric text yields 0.
        /// </summary>
        public int Year
        {
            get
            {
                int ret = 0;
                if (_vehicle != null && _vehicle.Year != null)
                {
                    if (!int.TryParse(_vehicle.Year.Text, out ret))
                    {
                        ret = 0;
                    }
                }
                return ret;
            }
        }

        public string Body
        {
            get
            {
                string ret = "";
                if (_vehicle != null && _vehicle.Body != null)
                {
                    ret = _vehicle.Body.Text;
                }
                return ret;
            }
        }

        public string Status
        {
            get
            {
                string ret = "";
                if (_vehicle != null && _vehicle.Status != null)
                {
                    ret = _vehicle.Status.Text;
                }
                return ret;
            }
        }

        /// <summary>
        /// Reads the Enum attribute of the same Status element whose Text feeds Status. One element
        /// can therefore give Status a text value and StatusEnum 3 when its Enum attribute is "3".
        /// Unparsable input yields 0.
        /// </summary>
        public int StatusEnum
        {
            get
            {
                int ret = 0;
                if (_vehicle != null && _vehicle.Status != null)
                {
                    if (!int.TryParse(_vehicle.Status.Enum, out ret))
                    {
                        ret = 0;
                    }
                }
                return ret;
            }
        }

        public IList<IDeviceStatusECUPNXml> ECUPN
        {
            get
            {
                // Lazy build: the list is created once, and it stays empty when Vehicle, Engine or
                // its ecupns array is absent.
                if (_deviceStatusECUPNXmlList == null)
                {
                    _deviceStatusECUPNXmlList = new List<IDeviceStatusECUPNXml>();

                    if (_vehicle != null)
                    {
                        if (_vehicle.Engine != null)
                        {
                            if (_vehicle.Engine.ecupns != null)
                            {
                                if (_vehicle.Engine.ecupns.Length > 0)
                                {
                                    foreach (ecupn e in _vehicle.Engine.ecupns)
                                    {
                                        _deviceStatusECUPNXmlList.Add(new DeviceStatusECUPNXml(e.Type, e.Text));
                                    }
                                }
                            }
                        }
                    }
                }

                return _deviceStatusECUPNXmlList;
            }
        }
    }
}
