/*
 * Holds the identity and location of one Pulsar plus the PhaserBootloader that other classes use
 * to talk to it.
 */
using CANDeviceLibrary.Interfaces;
using Devices.Common.Interfaces.Devices;
using PhaserBootloaderLibrary;

namespace Devices.Communication.Pulsar.Devices
{
	public class PulsarDeviceDetails : IDeviceDetails
	{
		public PhaserBootloader PhaserBootloader { get; set; }

		public string DeviceID { get; set; }
		public string Location { get; set; }
		public string PrettyName { get; set; }
		public string SerialNumber {get; set;}

		/// <summary>
		/// Matches on SerialNumber and DeviceID only, ignoring Location; other must not be null.
		/// </summary>
		public bool IsSameDevice(IDeviceDetails other)
		{
			return SerialNumber == other.SerialNumber && DeviceID == other.DeviceID;
		}

		public bool SupportedVIDPID()
		{
			throw new System.NotSupportedException();
		}
	}
}
