/*
 * Adapts the shared protocol instance to the device family's protocol interface, passing the
 * collector, writer, coordinator and sequencer unchanged to the base class. Its only addition is a
 * typed view of the device details that the base already holds.
 */
using System.ComponentModel.Composition;

using Devices.Communication.Lorsatix.Interfaces;
using Devices.Communication.Lorsatix.Devices;

using Devices.Communication.Protocol;

using Devices.Common.Interfaces.Protocol;


namespace Devices.Communication.Lorsatix.Protocol
{
    /// <summary>
    /// The device protocol
    /// </summary>
    internal class LorsatixProtocol : ProtocolInstance, ILorsatixProtocol
    {
        /// <summary>
        /// Implemented explicitly, so this typed property is reachable only through an
        /// ILorsatixProtocol reference; other callers still see the base DeviceDetails.
        /// </summary>
        LorsatixDeviceDetails ILorsatixProtocol.DeviceDetails
        {
            // A direct cast, so a null base value comes back as null, while a details object of
            // any other type throws InvalidCastException.
            get { return (LorsatixDeviceDetails)this.DeviceDetails; }
        }

        /// <summary>
        /// Create a new instance of the protocol
        /// </summary>
        /// <param name="collector">The collector</param>
        /// <param name="writer">The writer</param>
        /// <param name="coordinator">The command coordinator</param>
        /// <param name="sequencer">The protocol sequencer</param>
        public LorsatixProtocol(IMessageCollector collector, ICommandStreamWriter writer, ICommandCoordinator coordinator, IProtocolSequencer sequencer) : base(collector, writer, coordinator, sequencer)
        {
        }
    }
}
