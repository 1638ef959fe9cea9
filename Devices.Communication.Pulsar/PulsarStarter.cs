/*
 * Exported to MEF as an IProtocolStarter: Setup builds a PulsarProtocol from fresh collaborators
 * created by Loader, then attaches it to the given stream, observer and configurator before
 * returning it.
 */
using System.ComponentModel.Composition;
using System.IO;

using Common.Interfaces;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;

namespace Devices.Communication.Pulsar
{
	[Export(typeof(IProtocolStarter))]
	class PulsarStarter : IProtocolStarter
	{
		[Import]
		IDI Loader { get; set; }

		public IProtocol Setup(Stream stream, IDeviceObserver deviceObserver, IDeviceConfigurator deviceConfigurator)
		{
			var protocol = new PulsarProtocol(Loader.New<IMessageCollector>(), Loader.New<ICommandStreamWriter>(), Loader.New<ICommandCoordinator>(), Loader.New<IProtocolSequencer>());
			protocol.AttachToDevice(stream, deviceObserver, deviceConfigurator);
			return protocol;
		}
	}
}
