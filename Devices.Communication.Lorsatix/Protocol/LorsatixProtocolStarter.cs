/*
 * Exported to MEF as a shared protocol starter that claims only devices whose observer reports
 * LorsatixDeviceDetails. For those it builds a LorsatixProtocol from four collaborators resolved
 * through the injected Di. It then attaches that protocol to the stream, observer and
 * configurator. For any other device it returns null.
 */
using System.ComponentModel.Composition;
using Common.Interfaces;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Lorsatix.Devices;
using Devices.Communication.Lorsatix.Protocol;
using Devices.Communication.Lorsatix.Protocol.Command;
using Devices.Communication.Lorsatix.Protocol.Message;
using Devices.Communication.Protocol;

namespace Devices.Communication.Lorsatix.Protocol
{
    [Export(typeof(IProtocolStarter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LorsatixProtocolStarter : IProtocolStarter
    {
        [Import]
        IDI Di { get; set; }

        public IProtocol Setup(System.IO.Stream stream, IDeviceObserver deviceObserver, IDeviceConfigurator deviceConfigurator)
        {
            IProtocol ret = null;
            if (deviceObserver.Details is LorsatixDeviceDetails)
            {
                ret = new LorsatixProtocol(
                    Di.New<IMessageCollector>(),
                    Di.New<ICommandStreamWriter>(),
                    Di.New<ICommandCoordinator>(),
                    Di.New<IProtocolSequencer>()
                );
                ((ProtocolInstance)ret).AttachToDevice(stream, deviceObserver, deviceConfigurator);
            }

            return ret;
        }
    }
}
