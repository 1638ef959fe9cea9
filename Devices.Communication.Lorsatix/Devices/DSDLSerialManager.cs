/*
 * Polls the serial ports on a background thread and probes each new port with a one-byte baud
 * check at each supported rate. Ports that answer are reported through caller-supplied callbacks.
 * GetStream stores the callbacks and starts the thread, which loops until Dispose sets IsCanceled.
 * Each pass reads and writes two shared dictionaries: Devices, keyed by port name, and
 * FailedPortTimeouts. Ports in FailedPortTimeouts are skipped until their timeout runs out. Ports
 * that vanish or whose stream has closed go to the disconnect callback and are removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel.Composition;

using Common.Interfaces;
using Devices.Common.Interfaces.Devices;
using Devices.Communication.PC.Devices.Serial;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Devices;
using Devices.Communication.Lorsatix.Interfaces;

namespace Devices.Communication.Lorsatix.Devices
{
	[Export(typeof(IDeviceManager))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class DSDLSerialManager : IDeviceManager, IDisposable, IDeviceErrorReceiver
	{
		/// <summary>
		/// Enum.GetValues lists these in ascending order, so the detection loop reverses them to
		/// try 115200 before 57600.
		/// </summary>
		public enum BaudRates 
		{ 
			B_57600 = 57600, 
			B_115200 = 115200
		}
		#region callbacks
		private Action<DeviceContainer> Connected;
		private Action<IProtocol> Reinstated;
		private Func<DeviceContainer, IProtocol> Disconnected;
		private Action<IProtocol, DeviceContainer> Reattached;
		#endregion
		private Thread DeviceDetectThread = null;
		private const int FailedPortRetryTimeoutSeconds = 10; 
		/// <summary>
		/// Maps a port name to the milliseconds counted since it failed; an entry is dropped once
		/// its count passes FailedPortRetryTimeoutSeconds * 1000.
		/// </summary>
		private Dictionary<string, int> FailedPortTimeouts = new Dictionary<string, int>();
		private Action<string, Exception> ErrorOccurred;
		private bool IsCanceled;
		const int SLEEP_INTERVAL = 250;

		const int MAX_LIST_DEVICES_FAILURES = 5;

		private Dictionary<string, LorsatixDeviceContainer> Devices;
        
        [Import]
        private ILog Logger { get; set; }
        public string ComPortDescriptorRegex { get; set; }

		[ImportingConstructor]
		public DSDLSerialManager(IApplicationSettingsReader settingsReader)
		{
			Devices = new Dictionary<string, LorsatixDeviceContainer>();
			// If the setting is missing, the pattern falls back to ".*", which lets every COM port
			// caption pass the filter.
			ComPortDescriptorRegex = settingsReader.GetSetting(SettingsKeys.DSDL_SERIAL_PORT_REGEX) ?? ".*";
			
		}

		public void Dispose()
		{
			if (DeviceDetectThread != null)
			{
				IsCanceled = true;
				// Gives the detection loop up to 7000 ms to see IsCanceled and exit; if the thread
				// is still running, Dispose throws before any observer is closed.
				if (!DeviceDetectThread.Join(7000))
				{
					throw new InvalidOperationException("Waited 5sec for Lorsatix device thread to clean up, and it did not finish.");
				}
			}
			foreach (var dev in Devices.Values)
			{
				(dev.Observer as ISerialObserver)?.Close();
			}
		}

		#region IDeviceManager implementation
		/// <summary>
		/// The callbacks are stored before the thread starts, since the loop calls Connected and
		/// Disconnected directly; the method always returns true.
		/// </summary>
		public bool GetStream(Action<DeviceContainer> connectCallback, Action<IProtocol> reinstateCallback, Func<DeviceContainer, IProtocol> disconnectCallback, Action<IProtocol, DeviceContainer> reattachCallback)
		{
			this.Connected = connectCallback;
			this.Reinstated = reinstateCallback;
			this.Disconnected = disconnectCallback;
			this.Reattached = reattachCallback;

			DeviceDetectThread = new Thread(new ThreadStart(DeviceDetectProc));
			DeviceDetectThread.Start();
			return true;
		}

		public bool IsFrozen(IProtocol proto)
		{
			return false;
		}

		public void PromptToConnect(DeviceClasses which) { }

		public void GetErrorHandler(Action<string, Exception> errorCallback)
		{
			this.ErrorOccurred = errorCallback;
		}
		#endregion

		protected void DeviceDetectProc()
		{
			while (!this.IsCanceled)
			{
                // Get a snapshot of all serial ports' names and their corresponding DeviceIds.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort");
				ManagementObjectCollection comports = searcher.Get(); // Taking the snapshot for this loop iteration

				// mac/linux fix: mac will always have a serial port available, even if it's not connected to anything.
				// filter that case out.
				int perItemTimeoutTime = 0;
				Stopwatch qTimer = Stopwatch.StartNew();
				// Only ports listed by both SerialPort.GetPortNames and the WMI query, matched on
				// DeviceID, are kept. Because && binds tighter than ||, tty.usbmodem names pass
				// without the caption check, while COM names need their WMI Caption to match
				// ComPortDescriptorRegex.
				string[] fqComPorts = SerialPort.GetPortNames().Join(
					comports.Cast<ManagementObject>(),
					portName => portName,
					wmiPort => wmiPort["DeviceID"].ToString(),
					(portName, wmiPort) => new { portName, wmiPort }
				)
				.Where(match => { return match.portName.StartsWith("/dev/tty.usbmodem") || match.portName.StartsWith("COM") && Regex.IsMatch(match.wmiPort["Caption"].ToString(), this.ComPortDescriptorRegex); })
				.Select(match => { return match.portName; })
				.ToArray<string>();
				int count = fqComPorts.Count();
				perItemTimeoutTime = (int)qTimer.Elapsed.TotalMilliseconds;
				string[] someComPorts = new string[0];
				if (count > 0)
				{
                    // Ages each failed port by one pass. For example, a 50 ms query adds 300 ms
                    // per pass, so after 34 passes the total is 10200, exceeds 10000, and the port
                    // is retried. This runs only while at least one port is found.
                    foreach (var fk in FailedPortTimeouts.Keys.ToList()) { if ((FailedPortTimeouts[fk] += (SLEEP_INTERVAL + perItemTimeoutTime)) > (FailedPortRetryTimeoutSeconds * 1000)) { FailedPortTimeouts.Remove(fk); } }
                    List<string> someDevs = new List<string>();
					// Sized for every found port but filled only with the ports visited; skipped
					// failed ports leave null slots, so those ports count as absent when
					// disconnects are worked out below.
					someComPorts = new string[count];
					int nextCom = 0;
					Array baudRates = Enum.GetValues(typeof(BaudRates));
					Array.Reverse(baudRates); // Try high baud rates first
					foreach (string comPort in fqComPorts.Except(FailedPortTimeouts.Keys))
					{
						if (this.IsCanceled) break;
						someComPorts[nextCom++] = comPort;
						if (!this.Devices.ContainsKey(comPort))
						{
							bool openedPort = false;
							foreach (BaudRates rate in baudRates)
							{
								if (openedPort) break;
                                // A failure during this loop may have just added the port to
                                // FailedPortTimeouts, so stop trying further rates.
                                if (this.FailedPortTimeouts.ContainsKey(comPort)) break;
								XModem x = this.TryOpeningXModem(comPort, (int)rate, this.Logger);
								if (x != null)
								{
									Exception ex;
									// True means the port answered the baud check; its open
									// SerialPort then goes to a new device container, and no
									// further rates are tried.
									if (x.PredatorCheck(out ex))
									{
										var dd = new LorsatixDeviceDetails();
										DeviceContainer dev = SerialPortDevice.Create(x.SerialPort, 0x10000, useIndependentPolling: true, errorCallback: null, logger: this.Logger, details: dd);
										this.Devices.Add(comPort, new LorsatixDeviceContainer(dev));
										someDevs.Add(comPort);
										openedPort = true;
									}
									#region error resolution
									else if (ex != null)
									{
										// A non-null exception, such as a read timeout, marks the
										// port as stalled and blocks it for the retry period.
										ErrorOccurred(string.Format("Serial Port {0} is stalled.", x.SerialPort.PortName), ex);
										FailedPortTimeouts.Add(comPort, 0);
										x.ComClose();
									}
									#endregion
									else
									{
                                        x.ComClose();
                                        Thread.Sleep(500);
									}
									// After ComClose this runs on a closed port; FlushInput
									// swallows the InvalidOperationException that results.
									x.FlushInput();
								}
							}
						}
					}
					if (!this.IsCanceled)
						this.ProcessConnects(someDevs);
				}
				if (!this.IsCanceled)
				{
					// sometimes in our current serial lib, the serialport stream is coded to fail silently over time. This checks for that and updates it.
					var serialPortFails = this.Devices.Keys.Where(((string dv) =>
						{ return !this.Devices[dv].Configurator.IsOpen; })
					);
					// A device counts as disconnected when its port was not visited this pass or
					// its configurator reports the port closed. When no port is found at all,
					// someComPorts is empty and every device is disconnected.
					var disconeected = this.Devices.Keys.Except(someComPorts).Concat(serialPortFails).Distinct().ToArray();
					this.ProcessDisconnects(disconeected);
					Thread.Sleep(SLEEP_INTERVAL); // break up checks every SLEEP_INTERVAL ms to check if we are cancelled
				}
				if (IsCanceled) break;
            }
		}

		protected void ProcessConnects(IEnumerable<string> comPorts)
		{
			foreach (var devName in comPorts)
			{
				Connected(this.Devices[devName]);
			}
		}

		protected void ProcessDisconnects(IEnumerable<string> comPorts)
		{
			foreach (var devName in comPorts)
			{
				// The callback runs before removal, so it still receives the container.
				Disconnected(this.Devices[devName]);
				Devices.Remove(devName);
			}
		}



		private XModem TryOpeningXModem(string serialPortString, int baudrate, ILog logger)
		{
			XModem x = new XModem(serialPortString, baudrate, this.Logger);
			try
			{
				// ComOpen either returns true or rethrows after disposing its port, so reaching
				// the null return means an exception was caught.
				if (x.ComOpen()) { return x; }
			}
			catch (IOException ex)
			{
				FailedPortTimeouts.Add(serialPortString, 0);
				// A port that no longer exists closes the data stream of any device still
				// registered under that name, instead of reporting an error.
				if (ex.Message.Contains("does not exist"))
				{
					LorsatixDeviceContainer dev; this.Devices.TryGetValue(serialPortString, out dev);
					if (dev != null)
					{
						dev.Data.Close();
					}
				}
				else
				{
					this.ErrorOccurred($"Serial Port {serialPortString} could not be opened.", ex);
				}
			}
			catch (Exception ex)
			{
				FailedPortTimeouts.Add(serialPortString, 0);
				this.ErrorOccurred($"Serial Port {serialPortString} could not be opened.", ex);
			}
			return null;
		}
	}
}
