/*
 * Turns a deserialized FileSlotOptions document into one object per vehicle, with the static Parse
 * as the entry point. Each instance reads its VehicleOptions on demand. String fields fall back to
 * empty when missing, and Year and Number fall back to 0 when the options are null. File slots are
 * exposed as a dictionary keyed by slot number. The dictionary is built on first access and
 * cached, so the slot wrappers are created once per instance.
 */
namespace Devices.Common.Xml
{
    using System.Collections.Generic;

    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class HarleyFileOptionsXml : IHarleyFileOptionsXml
    {
        private VehicleOptions _vehicleOptions;

        /// <summary>
        /// Null until FileSlots is first read. After that, the same dictionary is returned every
        /// time.
        /// </summary>
        private IDictionary<int, IFileSlotXml> _fileSlotXmlList;

        /// <summary>
        /// Returns null, not an empty list, when the input is null or empty, deserializes to null,
        /// or has no vehicles.
        /// </summary>
        public static IList<HarleyFileOptionsXml> Parse(string xml)
        {
            IList<HarleyFileOptionsXml> ret = null;
            if (!string.IsNullOrEmpty(xml))
            {
                FileSlotOptions fileSlotOptions = XMLFileInteractions<FileSlotOptions>.GetXMLObjectsFromString(xml);

                if (fileSlotOptions != null)
                {
                    if (fileSlotOptions.Vehicles != null)
                    {
                        // Vehicles is an array here, so emptiness is checked with Length. The
                        // nested FileSlots collection uses Count.
                        if (fileSlotOptions.Vehicles.Length > 0)
                        {
                            ret = new List<HarleyFileOptionsXml>();

                            foreach (VehicleOptions vehicle in fileSlotOptions.Vehicles)
                            {
                                ret.Add(new HarleyFileOptionsXml(vehicle));
                            }
                        }
                    }
                }
            }
            return ret;
        }

        public HarleyFileOptionsXml(VehicleOptions vehicleOptions)
        {
            _vehicleOptions = vehicleOptions;
            _fileSlotXmlList = null;
        }

        public string VIN
        {
            get
            {
                string ret = "";
                if (_vehicleOptions != null && _vehicleOptions.Vin != null)
                {
                    ret = _vehicleOptions.Vin;
                }
                return ret;
            }
        }

        public string Model
        {
            get
            {
                string ret = "";
                if (_vehicleOptions != null && _vehicleOptions.Model != null)
                {
                    ret = _vehicleOptions.Model;
                }
                return ret;
            }
        }

        public string Make
        {
            get
            {
                string ret = "";
                if (_vehicleOptions != null && _vehicleOptions.Make != null)
                {
                    ret = _vehicleOptions.Make;
                }
                return ret;
            }
        }

        /// <summary>
        /// Year and Number are already integers in the model, so no parsing happens. They are 0
        /// only when the options object is null.
        /// </summary>
        public int Year
        {
            get
            {
                int ret = 0;
                if (_vehicleOptions != null)
                {
                    ret = _vehicleOptions.Year;
                }
                return ret;
            }
        }

        public int Number
        {
            get
            {
                int ret = 0;
                if (_vehicleOptions != null)
                {
                    ret = _vehicleOptions.Number;
                }
                return ret;
            }
        }

        public string Name
        {
            get
            {
                string ret = "";
                if (_vehicleOptions != null && _vehicleOptions.Name != null)
                {
                    ret = _vehicleOptions.Name;
                }
                return ret;
            }
        }

        /// <summary>
        /// Keys come from each slot's Number. Slots numbered 1 and 2 give keys 1 and 2, independent
        /// of their order in the XML.
        /// </summary>
        public IDictionary<int, IFileSlotXml> FileSlots
        {
            get
            {
                if (_fileSlotXmlList == null)
                {
                    _fileSlotXmlList = new Dictionary<int, IFileSlotXml>();

                    if (_vehicleOptions != null)
                    {
                        if (_vehicleOptions.FileSlots != null)
                        {
                            if (_vehicleOptions.FileSlots.Count > 0)
                            {
                                foreach (FileSlot fileSlot in _vehicleOptions.FileSlots)
                                {
                                    // Dictionary.Add throws ArgumentException if two slots share a
                                    // number, so slot numbers must be unique within a vehicle.
                                    _fileSlotXmlList.Add(fileSlot.Number, new FileSlotXml(fileSlot));
                                }
                            }
                        }
                    }
                }

                return _fileSlotXmlList;
            }
        }
    }
}
