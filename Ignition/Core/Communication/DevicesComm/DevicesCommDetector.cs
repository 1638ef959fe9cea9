/*
 * Connects the communication driver to the application. Startup stores the root view model and
 * registers OnConnect, OnDisconnect and an error handler with CommunicationDriver, so it must run
 * before any device event can arrive. OnConnect wraps each Pulsar-protocol device in a
 * PulsarBroker built from the imported services, records it by protocol object and raises Connect.
 * OnDisconnect finds that same broker, removes it and raises Disconnect. Device errors go to the
 * root view model once per distinct description and message.
 */
using Ignition.Core.ViewModels;
using System.ComponentModel.Composition;
using Devices.Communication;
using PulsarDevice = Devices.Communication.Pulsar.Interfaces.IPulsarProtocol;
using Devices.Common.Interfaces.Protocol;
using Common.Interfaces;
using System.Collections.Generic;
using Ignition.Core.Communication.Pulsar;
using PrivoVik;
using System;
using System.Collections.Concurrent;
using Ignition.Core.Interfaces;

namespace Ignition.Core.Communication.DevicesComm
{
    [Export(typeof(IDeviceDetector))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class DevicesCommDetector : IDeviceDetector
    {
        [Import] private IDI Container { get; set; }
        [Import] private ILog Logger { get; set; }
        [Import] private IDataServiceClient Data { get; set; }
        [Import] private IUpdate UpdateI { get; set; }
        [Import] protected IHandshaking Handshaker { get; set; }
        [Import] protected IApplicationSettingsReader SettingsReader { get; set; }
        [Import] protected IPlatformBroker PlatformBroker { get; set; }
        [Import] protected IEndpointConfig EndpointManager { get; set; }
        [Import] protected ISessionToken SessionToken { get; set; }

		/// <summary>
		/// Links each connected protocol object to its broker so that Disconnect subscribers
		/// receive the same instance Connect gave out; only Pulsar devices are ever added.
		/// </summary>
		private Dictionary<Devices.Common.Interfaces.Protocol.IProtocol,IDeviceBroker> DeviceDisconnectionMap = new Dictionary<IProtocol, IDeviceBroker>();


        public event DeviceDetectionDelegate Connect;
        public event DeviceDetectionDelegate Disconnect;
        public event DeviceDetectionDelegate Reconnect;

        public void Shutdown()
        {
            CommunicationDriver.Shutdown();
        }

        private IgnitionMainViewModel RootViewModel;

        public void Startup(IgnitionMainViewModel rootViewModel)
        {
            RootViewModel = rootViewModel;

            CommunicationDriver.Init(OnConnect, OnDisconnect, Logger, Container);
            CommunicationDriver.OnDeviceError += OnDeviceError;
        }

        protected void OnConnect(IProtocol dev)
        {
            // Other protocols get no broker, no map entry and no Connect event, so their later
            // disconnects end in the warning branch.
            if (dev is PulsarDevice)
            {
                Logger.Diag("Common.Program", "Creating new device broker");
                var pulsarDev = (PulsarDevice)dev;
                var data = new TaskDataServiceConsumer(Data);

                var broker = new PulsarBroker(pulsarDev, data, Handshaker, RootViewModel, SettingsReader, UpdateI, Logger, PlatformBroker, EndpointManager, SessionToken);
                // Indexer assignment replaces any broker already stored for the same protocol
                // object instead of throwing.
                DeviceDisconnectionMap[dev] = broker;
                Connect?.Invoke(broker);
            }
        }

        protected void OnDisconnect(IProtocol dev)
        {
            IDeviceBroker broker;
            if (DeviceDisconnectionMap.TryGetValue(dev, out broker))
            {
                DeviceDisconnectionMap.Remove(dev);
                Disconnect?.Invoke(broker);
            }
            else
            {
                Logger.Warn($"Disconnection detected, but we don't know who the device is: '{dev.DeviceDetails.PrettyName}', sn '{dev.DeviceDetails.SerialNumber}'");
            }
        }

        /// <summary>
        /// Keys are the description joined to the exception message, e.g. "Timeout" and "Port busy"
        /// give "TimeoutPort busy"; a null exception keys by description alone, and the set is
        /// never cleared.
        /// </summary>
        HashSet<string> SeenDeviceErrors = new HashSet<string>();

        private void OnDeviceError(string errorDescription, Exception exception)
        {
            string errorKey = errorDescription + exception?.Message;
            if (!SeenDeviceErrors.Contains(errorKey))
            {
                // The key is added only after display returns, so if display throws, the same
                // error is shown again next time.
                RootViewModel.DisplayErrorFromUnstartedSession(exception, errorDescription);
                SeenDeviceErrors.Add(errorKey);
            }
        }
    }
}
