/*
 * Finds the CAN ids on which a Pulsar answers and returns a PhaserBootloader bound to them.
 * FindCANIDs blocks on FindCANIDsAsync, which first pings with the current settings. Only if that
 * fails does it scan transmit ids and reconnect at the one that reported valid firmware.
 * ValidateCANIds is the ping used at each step.
 */
using CANDeviceLibrary.Interfaces;
using CANInterfaces;
using Common;
using Devices.Communication.Pulsar.Interfaces;
using PhaserBootloaderLibrary;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UsbCanDeviceLibrary;

namespace Devices.Communication.Pulsar.Helpers
{
	public class PulsarCANIDFinder
	{

		/// <summary>
		/// Blocks on PingDevice; phaserBootloader must not be null.
		/// </summary>
		public static bool ValidateCANIds(PhaserBootloader phaserBootloader)
		{
			bool found = false;
			if (phaserBootloader.PingDevice().Result)
				found = true;
			return found;
		}

		public static bool FindCANIDs(string DevicePath, ICANDevice canDevice, CANDeviceLibrary.Interfaces.IPCPDevice Device, int timeout, ref PhaserBootloader phaserBootloader)
		{
			// A null result means no ids were found, so on failure the ref argument is overwritten
			// with null.
			phaserBootloader = FindCANIDsAsync(DevicePath, canDevice, Device, timeout, phaserBootloader).Result;
			return phaserBootloader != null;
		}

		public static async Task<PhaserBootloader> FindCANIDsAsync(string DevicePath, ICANDevice canDevice, CANDeviceLibrary.Interfaces.IPCPDevice Device, int timeout, PhaserBootloader phaserBootloader)
		{
			bool foundValidIds = false;

			if (Device != null)
			{
				// Probes use a 1000 ms timeout; the caller's timeout is applied only after a scan,
				// so a successful first ping leaves it at 1000.
				Device.Timeout = 1000;
				if (Device.IsConnected && ValidateCANIds(phaserBootloader))
				{
					foundValidIds = true;
				}
				else
				{
					uint MainTxAddress = 0;
					uint MainRxAddress = 0;

					// Tries Tx ids 2020 through 2030, eleven in all, each with Rx 2016 and mask
					// 2032. A hit needs an Initialize, a ping, a second Initialize and device
					// information with nonzero firmware and calibration versions at index 0. A
					// later hit overwrites an earlier one: hits at 2021 and 2024 leave
					// MainTxAddress at 2024 unless the loop breaks first.
					for (uint nId = 2020; nId < 2031; nId++)
					{
						Device.Release();

						Device.DeviceIndex = 0;
						Device.TxAddress = nId;
						Device.RxAddress = 2016;
						Device.Mask = 2032;

						string result;
						if ((result = await Device.InitializeAsync(DevicePath, canDevice, (message) => { Console.WriteLine(message); })) == null)
						{
							phaserBootloader = new PhaserBootloader(Device);
							if (ValidateCANIds(phaserBootloader))
							{
								Device.Release();

								if ((result = await Device.InitializeAsync(DevicePath, canDevice, (message) => { Console.WriteLine(message); })) == null)
								{
									var deviceInfo = Device.GetDeviceInformation().Result;
									if (deviceInfo == null || deviceInfo.FirmwareVersion[Device.DeviceIndex] == 0 || deviceInfo.CalibrationVersion[Device.DeviceIndex] == 0)
										continue;

									// A device reporting this Type is not taken as the main one;
									// it only switches DeviceIndex to 1 for the break check below.
									if (deviceInfo.Type == "4294967295")
									{
										var nTempRxAddress2 = Device.RxAddress;
										Device.DeviceIndex = 1;
										Device.TxAddress = nId;
										Device.RxAddress = nTempRxAddress2;
									}
									else
									{
										foundValidIds = true;
										MainTxAddress = Device.TxAddress;
										MainRxAddress = Device.RxAddress;
									}

									// Breaking needs a main id recorded on an earlier pass plus
									// this Type on this pass, since DeviceIndex is reset to 0 each
									// pass; main at 2022 and this Type at 2025 stops the scan at
									// 2025.
									if (MainTxAddress > 0 && Device.DeviceIndex == 1 && Device.TxAddress > 0)
										break;
								}
								else
									throw new Exception("Cannot reconnect to pulsar to validate CAN ids: " + result);
							}
						}
					}

					// The final Initialize at index 0 on the recorded main addresses decides the
					// result.
					Device.Timeout = timeout;

					Device.Release();

					if (foundValidIds)
					{
						Device.DeviceIndex = 0;
						Device.IsConnected = foundValidIds;
						Device.TxAddress = MainTxAddress;
						Device.RxAddress = MainRxAddress;

						var result = await Device.InitializeAsync(DevicePath, canDevice, (message) => { Console.WriteLine(message); });
						foundValidIds = result == null;
						Device.IsConnected = foundValidIds;
					}
				}
			}

			return foundValidIds ? phaserBootloader : null;
		}

	}
}
