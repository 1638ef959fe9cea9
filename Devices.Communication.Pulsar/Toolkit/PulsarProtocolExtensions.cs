/*
 * Adds Pulsar operations to IPulsarProtocol, each going through DeviceDetails.PhaserBootloader.
 * Program picks a flash image type from the file's first byte, parses the file and programs the
 * device. After an 'X' image it waits two seconds and calls RescanCANIDs. RescanCANIDs releases
 * the old CAN device, reconnects with default settings over either USB transport and repeats the
 * id scan of PulsarCANIDFinder, replacing the bootloader as it goes. The remaining methods forward
 * to the bootloader.
 */
using CANDeviceLibrary.Interfaces;
using CANInterfaces;
using Common;
using Devices.Communication.Pulsar.Interfaces;
using Devices.Communication.Pulsar.Helpers;
using PhaserBootloaderLibrary;
using System;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UsbCanDeviceLibrary;

namespace Devices.Communication.Pulsar.Toolkit
{
	public static class PulsarProtocolExtensions
	{
		/// <summary>
		/// Returns false without programming when the bootloader is missing, the file is null or
		/// empty, the first byte is not 'F', 'E' or 'X', or Image.Parse rejects the bytes; a file
		/// starting with 'E' becomes an EEPromFlash image written by ProgramEEProm.
		/// </summary>
		public static async Task<bool> Program(this IPulsarProtocol protocol, byte[] fileBytes, Action<int> progressAction, bool isSetBootloaderMode, int location = 0)
		{
			bool passed = false;

			if (protocol.DeviceDetails.PhaserBootloader != null && fileBytes != null && fileBytes.Length > 0)
			{
				Image Image = null;

				switch (fileBytes[0])
				{
					case (byte)'F':
						Image = new Image(new AlteraFPGAFlash(AlteraFPGAFlash.FlashSize.mb64));
						break;
					case (byte)'E':
						Image = new Image(new EEPromFlash());
						break;
					case (byte)'X':
						Image = new Image(new XMCFlash());
						break;
					default:
						break;
				}

				if (Image != null && Image.Parse(fileBytes))
				{
					Image.FillAppHeader();

					// Only 'E', 'F' and 'X' reach this switch, so default handles 'X' images. The
					// rescan runs even when programming failed, and its exceptions propagate out
					// of Program.
					switch (fileBytes[0])
					{
						case (byte)'E':
							return await protocol.DeviceDetails.PhaserBootloader.ProgramEEProm(Image, false, false, progressAction, null, isSetBootloaderMode, location);
						case (byte)'F':
							return await protocol.DeviceDetails.PhaserBootloader.ProgramFPGA(Image, true, true, progressAction, null, location);
						default:
							passed = await protocol.DeviceDetails.PhaserBootloader.Program(Image, true, true, progressAction, null, isSetBootloaderMode, location);
							// Blocking pause of 2000 ms on the calling thread before the CAN ids
							// are scanned again.
							Thread.Sleep(2000);
							RescanCANIDs(protocol);
							return passed;
					}
				}
			}

			return false;

		}

		/// <summary>
		/// Reconnects with mask 2047, Tx 2020, Rx 2028 and timeout 3000, over UsbCanDevice first
		/// and UsbCanPTDevice second. If both fail, the bootloader's CANDevice is set to null and
		/// the method returns without scanning or throwing.
		/// </summary>
		private static void RescanCANIDs(this IPulsarProtocol protocol)
		{
			ICANDevice canDevice = null;

			canDevice = new UsbCanDevice();

			bool found = false;
			int timeout = 0;
			var mask = (uint)2047;
			var nTxAddress = (uint)2020;
			var nRxAddress = (uint)2028;
			var canTimeout = 3000;

			// The old device is released before it is replaced; each successful Initialize wraps
			// the device in a new PhaserBootloader stored on DeviceDetails.
			protocol.DeviceDetails.PhaserBootloader.CANDevice.Release();

			protocol.DeviceDetails.PhaserBootloader.CANDevice = new CANDeviceLibrary.PCPDevice();

			protocol.DeviceDetails.PhaserBootloader.CANDevice.Mask = mask;
			protocol.DeviceDetails.PhaserBootloader.CANDevice.TxAddress = nTxAddress;
			protocol.DeviceDetails.PhaserBootloader.CANDevice.RxAddress = nRxAddress;
			protocol.DeviceDetails.PhaserBootloader.CANDevice.Timeout = timeout = canTimeout;

			if (protocol.DeviceDetails.PhaserBootloader.CANDevice.Initialize(protocol.DeviceDetails.Location, canDevice, (message) => { Console.WriteLine(message); }) == null)
			{
				protocol.DeviceDetails.PhaserBootloader = new PhaserBootloader(protocol.DeviceDetails.PhaserBootloader.CANDevice);
			}
			else
			{
				canDevice = new UsbCanPTDevice();

				protocol.DeviceDetails.PhaserBootloader.CANDevice = new CANDeviceLibrary.PCPDevice();

				protocol.DeviceDetails.PhaserBootloader.CANDevice.Mask = mask;
				protocol.DeviceDetails.PhaserBootloader.CANDevice.TxAddress = nTxAddress;
				protocol.DeviceDetails.PhaserBootloader.CANDevice.RxAddress = nRxAddress;
				protocol.DeviceDetails.PhaserBootloader.CANDevice.Timeout = timeout = canTimeout;

				if (protocol.DeviceDetails.PhaserBootloader.CANDevice.Initialize(protocol.DeviceDetails.Location, canDevice, (message) => { Console.WriteLine(message); }) == null)
				{
					protocol.DeviceDetails.PhaserBootloader = new PhaserBootloader(protocol.DeviceDetails.PhaserBootloader.CANDevice);
				}
				else
				{
					protocol.DeviceDetails.PhaserBootloader.CANDevice = null;
				}
			}

			// Probes use 500 ms rather than the 1000 ms of PulsarCANIDFinder, and the scan is
			// skipped when the device is connected and answers a ping.
			if (protocol.DeviceDetails.PhaserBootloader.CANDevice != null)
			{
				protocol.DeviceDetails.PhaserBootloader.CANDevice.Timeout = 500;
				if (protocol.DeviceDetails.PhaserBootloader.CANDevice.IsConnected && ValidateCANIds(protocol))
				{
					found = true;
				}
				else
				{
					uint MainTxAddress = 0;
					uint MainRxAddress = 0;

					// Synchronous form of the FindCANIDsAsync scan over Tx 2020 to 2030 with Rx
					// 2016 and mask 2032. It reuses canDevice, the transport that connected above.
					for (uint nId = 2020; nId < 2031; nId++)
					{
						protocol.DeviceDetails.PhaserBootloader.CANDevice.Release();

						protocol.DeviceDetails.PhaserBootloader.CANDevice.DeviceIndex = 0;
						protocol.DeviceDetails.PhaserBootloader.CANDevice.TxAddress = nId;
						protocol.DeviceDetails.PhaserBootloader.CANDevice.RxAddress = 2016;
						protocol.DeviceDetails.PhaserBootloader.CANDevice.Mask = 2032;

						if (protocol.DeviceDetails.PhaserBootloader.CANDevice.Initialize(protocol.DeviceDetails.Location, canDevice, (message) => { Console.WriteLine(message); }) == null)
						{
							// Replacing the bootloader here makes ValidateCANIds ping over the id
							// being tried.
							protocol.DeviceDetails.PhaserBootloader = new PhaserBootloader(protocol.DeviceDetails.PhaserBootloader.CANDevice);

							if (ValidateCANIds(protocol))
							{
								protocol.DeviceDetails.PhaserBootloader.CANDevice.Release();

								if (protocol.DeviceDetails.PhaserBootloader.CANDevice.Initialize(protocol.DeviceDetails.Location, canDevice, (message) => { Console.WriteLine(message); }) == null)
								{
									var deviceInfo = protocol.DeviceDetails.PhaserBootloader.CANDevice.GetDeviceInformation().Result;
									if (deviceInfo == null || deviceInfo.FirmwareVersion[protocol.DeviceDetails.PhaserBootloader.CANDevice.DeviceIndex] == 0 || deviceInfo.CalibrationVersion[protocol.DeviceDetails.PhaserBootloader.CANDevice.DeviceIndex] == 0)
										continue;

									if (deviceInfo.Type == "4294967295")
									{
										var nTempRxAddress2 = protocol.DeviceDetails.PhaserBootloader.CANDevice.RxAddress;
										protocol.DeviceDetails.PhaserBootloader.CANDevice.DeviceIndex = 1;
										protocol.DeviceDetails.PhaserBootloader.CANDevice.TxAddress = nId;
										protocol.DeviceDetails.PhaserBootloader.CANDevice.RxAddress = nTempRxAddress2;
									}
									else
									{
										found = true;
										MainTxAddress = protocol.DeviceDetails.PhaserBootloader.CANDevice.TxAddress;
										MainRxAddress = protocol.DeviceDetails.PhaserBootloader.CANDevice.RxAddress;
									}

									// Stops once a main id was recorded on an earlier pass and
									// this pass switched DeviceIndex to 1.
									if (MainTxAddress > 0 && protocol.DeviceDetails.PhaserBootloader.CANDevice.DeviceIndex == 1 && protocol.DeviceDetails.PhaserBootloader.CANDevice.TxAddress > 0)
										break;
								}
								else
									throw new Exception("Cannot validate CAN ids");
							}
						}
					}

					// The configured timeout is needed only on the scan path; a missing or
					// non-numeric value throws here, after the scan has already run.
					var canTimeoutString = ConfigurationManager.AppSettings[SettingsKeys.PULSAR_CAN_TIMEOUT];
					var canTimeoutInt = 0;

					if (int.TryParse(canTimeoutString, out canTimeoutInt))
						protocol.DeviceDetails.PhaserBootloader.CANDevice.Timeout = canTimeoutInt;
					else
						throw new Exception("Unable to parse timeout " + canTimeoutString);

					protocol.DeviceDetails.PhaserBootloader.CANDevice.Release();

					// Reconnects at index 0 on the recorded main addresses; when no id was found,
					// it throws with the device left released.
					if (found)
					{
						protocol.DeviceDetails.PhaserBootloader.CANDevice.DeviceIndex = 0;
						protocol.DeviceDetails.PhaserBootloader.CANDevice.IsConnected = found;
						protocol.DeviceDetails.PhaserBootloader.CANDevice.TxAddress = MainTxAddress;
						protocol.DeviceDetails.PhaserBootloader.CANDevice.RxAddress = MainRxAddress;

						found = protocol.DeviceDetails.PhaserBootloader.CANDevice.Initialize(protocol.DeviceDetails.Location, canDevice, (message) => { Console.WriteLine(message); }) == null;
					}
					else
						throw new Exception("Cannot communicate with the Pulsar");
				}
			}

		}


		/// <summary>
		/// Blocks on PingDevice over the current bootloader, which the scan replaces on each
		/// successful connect.
		/// </summary>
		private static bool ValidateCANIds(this IPulsarProtocol protocol)
		{
			bool found = false;
			if (protocol.DeviceDetails.PhaserBootloader.PingDevice().Result)
				found = true;
			return found;
		}


		/// <summary>
		/// Returns null instead of throwing when no bootloader has been set.
		/// </summary>
		public static async Task<CANDeviceLibrary.Interfaces.PCPDeviceInfo> GetDeviceInfo(this IPulsarProtocol protocol)
		{
			if (protocol.DeviceDetails.PhaserBootloader != null)
			{
				return await protocol.DeviceDetails.PhaserBootloader.GetDeviceInfo();
			}
			else
				return null;
		}

		/// <summary>
		/// Like the forwarding methods below, this needs DeviceDetails.PhaserBootloader to be
		/// non-null.
		/// </summary>
		public static async Task WaitForReboot(this IPulsarProtocol protocol)
		{
			await protocol.DeviceDetails.PhaserBootloader.WaitForReboot();
		}

		public static async Task WaitForShutdown(this IPulsarProtocol protocol)
		{
			await protocol.DeviceDetails.PhaserBootloader.WaitForShutdown();
		}
		public static async Task WaitForStartup(this IPulsarProtocol protocol)
		{
			await protocol.DeviceDetails.PhaserBootloader.WaitForStartup();
		}


		public static async Task ClearDTCs(this IPulsarProtocol protocol)
		{
			await protocol.DeviceDetails.PhaserBootloader.ClearDTCs();
		}

		public static async Task<string> ReadandClearErrorLog(this IPulsarProtocol protocol)
		{
			return await protocol.DeviceDetails.PhaserBootloader.ReadandClearErrorLog();
		}


	}
}
