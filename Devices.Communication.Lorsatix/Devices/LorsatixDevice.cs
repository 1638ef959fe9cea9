/*
 * Wraps an existing device container for the Lorsatix link and installs a read gate on its serial
 * observer. It also defines a details record used to tell devices apart. The gate receives the
 * observer's buffer and answers whether reading should proceed. To decide, it peeks at the first
 * and last bytes for the PSlip frame delimiter, then restores the buffer position before
 * returning.
 */
using System;
using Common;
using Devices.Common.Devices;
using Devices.Common.Interfaces.Devices;
using Devices.Communication.Lorsatix.Internal;
using Devices.Communication.PC.Devices.Serial;

namespace Devices.Communication.Lorsatix.Devices
{
    public class LorsatixDeviceContainer : DeviceContainer
    {
        /// <summary>
        /// Reuses the given container's data, observer and configurator, and expects that observer
        /// to be a SerialPortDeviceDedicatedThreadObserver.
        /// </summary>
        public LorsatixDeviceContainer(DeviceContainer device)
            :base(device.Data, device.Observer,device.Configurator)
        {
            (device.Observer as SerialPortDeviceDedicatedThreadObserver).IsReadEvent =(TypewriterMemoryStream buf) =>
            {
                // Below 16 bytes, which is the count LorsatixXmlRpcMessageParser needs to infer a
                // message, reading proceeds without inspecting any bytes.
                if (buf.Length < 16)
                {
                    return true;
                }

                bool shouldStartReading = true;
                var savePos = buf.Position;

                // If the current byte is the delimiter, reading proceeds only once the final byte
                // is also a delimiter. Any other first byte lets reading proceed.
                if (buf.ReadByte() == PSlip.PSLIP_END)
                {
                    shouldStartReading = false;
                    buf.Seek(-1, System.IO.SeekOrigin.End);
                    shouldStartReading = buf.ReadByte() == PSlip.PSLIP_END;
                }
                // Restores the position so the peek leaves the buffer exactly as the reader will
                // find it.
                buf.Seek(savePos, System.IO.SeekOrigin.Begin);

                return shouldStartReading;
            };
        }

    }

    public class LorsatixDeviceDetails : IDeviceDetails
    {
        public string DeviceID { get; set; }
        public string Location { get; set; }
        public string PrettyName { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Identity rests on serial number and device ID only, so Location and PrettyName may
        /// differ between two devices that compare as the same.
        /// </summary>
        public bool IsSameDevice(IDeviceDetails other) { return SerialNumber == other.SerialNumber && DeviceID == other.DeviceID; }
        public bool SupportedVIDPID() { throw new NotImplementedException(); }
    }
}
