/*
 * Two read-only views: a type and text ECUPN pair, and a vehicle record that carries its fields
 * alongside a RawXml string.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface IVehicleInfoECUPNXml
    {
        string Type { get; }
        string Text { get; }
    }

    public interface IVehicleInfoXml
    {
        string OEM { get; }
        string Status { get; }
        /// <summary>
        /// IsLocked stands apart from Status and StatusEnum, which give the state as text and as an
        /// int.
        /// </summary>
        bool IsLocked { get; }
        int StatusEnum { get; }
        string VIN { get; }
        int Year { get; }
        string Body { get; }
        string VehicleType { get; }
        /// <summary>
        /// VehicleTypeEnum is a string, unlike StatusEnum, which is an int.
        /// </summary>
        string VehicleTypeEnum { get; }
        IList<IVehicleInfoECUPNXml> ECUPN { get; }
        string RawXml { get; }
    }
}
