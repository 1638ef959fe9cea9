/*
 * Exposes a device's details and two events; each Raise method copies the delegate to a local
 * before the null check, so a handler removed on another thread in between cannot cause a null
 * call.
 */
using Devices.Common.Interfaces.Devices;

namespace Devices.Communication.Pulsar.Devices
{
	public class PulsarDeviceObserver : IDeviceObserver
	{
		public IDeviceDetails Details { get; set; }

		public event DataAvailableDelegate DataAvailable;
		public event DataAvailableDelegate NoActivity;

		internal void RaiseDataAvailable()
		{
			DataAvailableDelegate handler = DataAvailable;

			if (handler != null)
			{
				handler();
			}
		}

		internal void RaiseNoActivity()
		{
			DataAvailableDelegate handler = NoActivity;
			if (handler != null)
			{
				handler();
			}
		}
	}
}
