/*
 * Opens a CAN connection to a Pulsar for a DeviceContainer. Open builds a PCPDevice from the
 * configured mask, addresses and timeout. It tries a UsbCanDevice transport first and a
 * UsbCanPTDevice second, and wraps a device that initializes in a PhaserBootloader stored on
 * DeviceDetails. It then passes the device to PulsarCANIDFinder to locate and verify working CAN
 * ids. DeviceDetails must be set before Open, because the bootloader is read from and written back
 * into it.
 */
using System;

using Devices.Common.Interfaces.Devices;
using CANInterfaces;
using UsbCanDeviceLibrary;
using Devices.Communication.Pulsar.Helpers;

namespace Devices.Communication.Pulsar.Devices
{
	public class PulsarDeviceConfigurator : IDeviceConfigurator
	{
		public PulsarDeviceDetails DeviceDetails { get; set; }

		public string DevicePath { get; set; }
		public uint Mask { get; set; }
		public uint TxAddress { get; set; }
		public uint RxAddress { get; set; }
		public int Timeout { get; set; }

		public bool CanChangeBaudRate { get { return false; } }
		public bool IsOpen { get { return Device != null; } }
		public bool CanLiveTune => throw new NotSupportedException();

		private CANDeviceLibrary.Interfaces.IPCPDevice Device;

		/// <summary>
		/// Initialize returning null counts as success. If both transports fail, Device becomes
		/// null, FindCANIDs reports failure and Open throws, so Open either returns true or throws.
		/// </summary>
		public bool Open()
		{
			ICANDevice canDevice = null;

			canDevice = new UsbCanDevice();

			int timeout = 0;

			Device = new CANDeviceLibrary.PCPDevice();

			Device.Mask = Mask;
			Device.TxAddress = TxAddress;
			Device.RxAddress = RxAddress;
			Device.Timeout = timeout = Timeout;

			if (Device.Initialize(DevicePath, canDevice, (message) => { Console.WriteLine(message); }) == null)
			{
				DeviceDetails.PhaserBootloader = new PhaserBootloaderLibrary.PhaserBootloader(Device);
			}
			else
			{
				canDevice = new UsbCanPTDevice();

				Device = new CANDeviceLibrary.PCPDevice();

				Device.Mask = Mask;
				Device.TxAddress = TxAddress;
				Device.RxAddress = RxAddress;
				Device.Timeout = timeout = Timeout;

				if (Device.Initialize(DevicePath, canDevice, (message) => { Console.WriteLine(message); }) == null)
				{
					DeviceDetails.PhaserBootloader = new PhaserBootloaderLibrary.PhaserBootloader(Device);
				}
				else
				{
					Device = null;
				}
			}

			// Pulsar.CANTimeout is required here: a missing or non-numeric value throws, whereas
			// the device manager falls back to 3000.
			var canTimeoutString = System.Configuration.ConfigurationManager.AppSettings[SettingsKeys.PULSAR_CAN_TIMEOUT];
			var canTimeoutInt = 0;

			if (!int.TryParse(canTimeoutString, out canTimeoutInt))
				throw new Exception("Unable to parse timeout " + canTimeoutString);

			var phaserBootloader = DeviceDetails.PhaserBootloader;
			// The bootloader goes through a local because a property cannot be passed by ref.
			// canDevice is the transport tried last, so the id scan reuses the fallback transport
			// when the first one failed.
			if (!PulsarCANIDFinder.FindCANIDs(DevicePath, canDevice, Device, canTimeoutInt, ref phaserBootloader))
				throw new Exception("Cannot communicate with the Pulsar");
			DeviceDetails.PhaserBootloader = phaserBootloader;

			return true;
		}

		public bool SetBaud(uint baudRate)
		{
			throw new NotSupportedException();
		}

		public void ToggleThroughputLogging(bool enableReadLogging, bool enableWriteLogging)
		{
		}

		public bool ValidateCANIds()
		{
			return PulsarCANIDFinder.ValidateCANIds(DeviceDetails.PhaserBootloader);
		}
	}
}
