/*
 * Adapts the shared protocol instance to the device family's protocol interface, passing the
 * collector, writer, coordinator and sequencer unchanged to the base class. Its only addition is a
 * typed view of the device details that the base already holds.
 */
using System.ComponentModel.Composition;

using DevicesCommunicationLorsatixInterfaces = Devices.Communication.Lorsatix.Interfaces;
using DevicesCommunicationLorsatixDevices = Devices.Communication.Lorsatix.Devices;

using DevicesCommunicationProtocol = Devices.Communication.Protocol;

using DevicesCommonInterfacesProtocol = Devices.Common.Interfaces.Protocol;


namespace Devices.Communication.Lorsatix.Protocol
{
    /// <summary>
    /// The device protocol
    /// </summary>
    internal class LorsatixProtocol : DevicesCommunicationProtocol.ProtocolInstance, DevicesCommunicationLorsatixInterfaces.ILorsatixProtocol
    {
        /// <summary>
        /// Implemented explicitly, so this typed property is reachable only through an
        /// ILorsatixProtocol reference; other callers still see the base DeviceDetails.
        /// </summary>
        DevicesCommunicationLorsatixDevices.LorsatixDeviceDetails DevicesCommunicationLorsatixInterfaces.ILorsatixProtocol.DeviceDetails
        {
            // A direct cast, so a null base value comes back as null, while a details object of
            // any other type throws InvalidCastException.
            get { return (DevicesCommunicationLorsatixDevices.LorsatixDeviceDetails)this.DeviceDetails; }
        }

        /// <summary>
        /// Create a new instance of the protocol
        /// </summary>
        /// <param name="collector">The collector</param>
        /// <param name="writer">The writer</param>
        /// <param name="coordinator">The command coordinator</param>
        /// <param name="sequencer">The protocol sequencer</param>
        public LorsatixProtocol(DevicesCommonInterfacesProtocol.IMessageCollector collector, DevicesCommonInterfacesProtocol.ICommandStreamWriter writer, DevicesCommonInterfacesProtocol.ICommandCoordinator coordinator, DevicesCommonInterfacesProtocol.IProtocolSequencer sequencer) : base(collector, writer, coordinator, sequencer)
        {
        }
    }
}
