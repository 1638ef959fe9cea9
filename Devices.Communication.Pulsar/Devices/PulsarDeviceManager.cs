/*
 * Detects a Pulsar on USB and hands it to the application as a DeviceContainer. GetStream stores
 * four callbacks and starts a background loop that polls the UsbCanDevice list every 500 ms,
 * falling back to the UsbCanPTDevice list. When a device appears, the loop builds a container for
 * the first listed path and calls Connected. When the list empties, it calls Disconnected with the
 * last container. Each container pairs an empty MemoryStream with an observer and a configurator
 * that share one PulsarDeviceDetails object.
 */
using Devices.Common.Interfaces.Devices;
using Common.Interfaces;
using System.ComponentModel.Composition;
using Devices.Common.Interfaces.Protocol;
using System;
using Devices.Common.Devices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using UsbCanDeviceLibrary;
using System.Configuration;

namespace Devices.Communication.Pulsar.Devices
{
	[Export(typeof(IDeviceManager))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class PulsarDeviceManager : IDeviceManager
	{
		[Import]
		protected ILog Logger { get; set; }

		protected CancellationTokenSource PollDeviceCancellationTokenSource { get; set; }

		/// <summary>
		/// Set by GetStream; until it runs they are null and neither the poll loop nor
		/// PromptToConnect invokes anything.
		/// </summary>
		private Action<DeviceContainer> Connected;
		private Action<IProtocol> Reinstated;
		private Func<DeviceContainer, IProtocol> Disconnected;
		private Action<IProtocol, DeviceContainer> Reattached;

		/// <summary>
		/// Most recently built container; it is replaced on each connect, passed to Disconnected,
		/// and cleared only by Dispose.
		/// </summary>
		private DeviceContainer DeviceContainer = null;

		public void Dispose()
		{
			if (DeviceContainer != null)
			{
				DeviceContainer = null;
			}
		}

		/// <summary>
		/// Uses fixed CAN settings, mask 2047, Tx 2020 and Rx 2028, with the timeout taken from
		/// Pulsar.CANTimeout. With a null or empty path nothing is built and the field keeps its
		/// previous value.
		/// </summary>
		protected void GetDeviceContainer(string devicePath)
		{
			var canMask = (uint)2047;
			var canTxAddress = (uint)2020;
			var canRxAddress = (uint)2028;
			var canTimeout = 3000;

			// TryParse writes 0 on failure, so the 3000 default has to be assigned again.
			if (!int.TryParse(ConfigurationManager.AppSettings[SettingsKeys.PULSAR_CAN_TIMEOUT], out canTimeout))
				canTimeout = 3000;


			if (!String.IsNullOrEmpty(devicePath))
			{
				var Stream = new MemoryStream();

				PulsarDeviceObserver observer = new PulsarDeviceObserver
				{
					Details = new PulsarDeviceDetails() {Location = devicePath}
				};

				// Giving the configurator observer.Details means the bootloader it writes appears
				// in the same object the observer exposes.
				PulsarDeviceConfigurator configurator = new PulsarDeviceConfigurator()
				{
					DevicePath = devicePath,
					Mask = canMask,
					TxAddress = canTxAddress,
					RxAddress = canRxAddress,
					Timeout = canTimeout,
					DeviceDetails = observer.Details as PulsarDeviceDetails
				};

				DeviceContainer = new DeviceContainer(Stream, observer, configurator);
			}
		}



		/// <summary>
		/// Returns true at once; detection runs on a long-running task that checks for cancellation
		/// once per 500 ms pass.
		/// </summary>
		public bool GetStream(Action<DeviceContainer> connectCallback, Action<IProtocol> reinstateCallback, Func<DeviceContainer, IProtocol> disconnectCallback, Action<IProtocol, DeviceContainer> reattachCallback)
		{
			Connected = connectCallback;
			Reinstated = reinstateCallback;
			Disconnected = disconnectCallback;
			Reattached = reattachCallback;

			PollDeviceCancellationTokenSource = new CancellationTokenSource();

			CancellationToken PollDriveCancellationToken = PollDeviceCancellationTokenSource.Token;

			DeviceContainer deviceContainer = null;

			bool wasConnected = false;


			int delay = 500;

			Task.Factory.StartNew(() =>
			{
				var continueProcessing = true;
				while (continueProcessing)
				{
					if (PollDriveCancellationToken.IsCancellationRequested)
					{
						break;
					}


					var usbDevicesList = UsbCanDeviceLibrary.UsbCanDevice.GetDeviceList();
					if (usbDevicesList == null || usbDevicesList.Count == 0)
						usbDevicesList = UsbCanPTDevice.GetDeviceList();

					// While connected, only an empty list counts as a change, so a different
					// device path is not picked up until a disconnect has been seen.
					if (wasConnected)
					{
						if (usbDevicesList == null || usbDevicesList.Count == 0)
						{
							wasConnected = false;

							if (Disconnected != null)
								Disconnected(DeviceContainer);

						}
					}
					else if (usbDevicesList != null && usbDevicesList.Count > 0)
					{
						Logger.Diag("", "Device connected event for " + usbDevicesList[0]);

						// Failures while building or connecting are swallowed; if one happens
						// before wasConnected is set, the next pass retries the connect.
						try
						{
							GetDeviceContainer(usbDevicesList[0]);
							wasConnected = DeviceContainer != null;

							if (DeviceContainer != null && Connected != null)
								Connected(DeviceContainer);
						}
						catch (Exception)
						{
							deviceContainer = null;
						}
					}


					Thread.Sleep(delay);

				}

			}, PollDriveCancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

			return true;
		}

		public bool IsFrozen(IProtocol proto)
		{
			return false;
		}


		/// <summary>
		/// Only the Monitoring class acts. This path checks only the UsbCanDevice list, without the
		/// UsbCanPTDevice fallback, and does not touch the poll loop's wasConnected.
		/// </summary>
		public void PromptToConnect(DeviceClasses which)
		{
			if (which == DeviceClasses.Monitoring)
			{
				var usbDevicesList = UsbCanDeviceLibrary.UsbCanDevice.GetDeviceList();

				if (usbDevicesList != null && usbDevicesList.Count > 0)
				{
					GetDeviceContainer(usbDevicesList[0]);

					if (DeviceContainer != null && Connected != null)
						Connected(DeviceContainer);
				}
			}
		}
	}
}
