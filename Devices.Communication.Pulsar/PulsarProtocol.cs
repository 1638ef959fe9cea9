/*
 * Pulsar protocol instance that takes all its behaviour from ProtocolInstance and only adds typed
 * access to the details.
 */
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Pulsar.Interfaces;
using Devices.Communication.Pulsar.Devices;

namespace Devices.Communication.Pulsar
{
	class PulsarProtocol : ProtocolInstance, IPulsarProtocol
	{
		/// <summary>
		/// The cast throws InvalidCastException when the base details are some other IDeviceDetails
		/// type.
		/// </summary>
		PulsarDeviceDetails IPulsarProtocol.DeviceDetails { get { return (PulsarDeviceDetails)base.DeviceDetails; } }
		public PulsarProtocol(IMessageCollector collector, ICommandStreamWriter writer, ICommandCoordinator coordinator, IProtocolSequencer sequencer) : base(collector, writer, coordinator, sequencer)
		{
		}
	}
}
