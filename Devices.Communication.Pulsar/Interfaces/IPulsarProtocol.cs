/*
 * Adds typed access to the Pulsar details, whose PhaserBootloader the Toolkit extensions work
 * through.
 */
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Pulsar.Devices;
using PhaserBootloaderLibrary;

namespace Devices.Communication.Pulsar.Interfaces
{
	public interface IPulsarProtocol : IProtocol
    {
        PulsarDeviceDetails DeviceDetails { get; }
    }
}
