/*
 * Finds a plugged-in device, wraps it in a broker and announces it. Startup gives the shared
 * DeviceConnector its login, then polls every half second until a device reports connected and
 * calls OnDeviceConnection. OnDeviceConnection builds a FusionBroker, records it in DeviceList and
 * raises Connect, or raises Failure if anything throws. OnDeviceDisconnection removes the broker
 * with the matching serial number, raises Disconnect and starts polling for the next connection.
 * DeviceList is guarded by ConnectionLock, and every event is raised outside that lock.
 */
using Caliburn.Micro;
using Common.Interfaces;
using Ignition.Core.IgnitionTasks;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using PrivoVik;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Ignition.Core.Communication;
using EdgeDeviceLibrary;
using System.Resources;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace Ignition.Communication.Proteus
{
    /// <summary>
    /// Handles the discovery and first run of connected devices.
    /// </summary>
    [Export(typeof(IDeviceDetector))]
    [PartCreationPolicy(CreationPolicy.Shared)]
	[Export(typeof(FusionDetector))]
    public class FusionDetector : IDeviceDetector
    {
		/// <summary>
		/// Shared connector; it is null until Startup assigns it.
		/// </summary>
		DeviceConnector dc;
        public event DeviceDetectionDelegate Connect;
        public event DeviceDetectionDelegate Disconnect;
        public event DeviceDetectionDelegate Reconnect;
        public event ExceptionDelegate Failure;
        #region Import

        [Import]
        private ISessionToken SessionToken { get; set; }
        #endregion
        #region Contracts

        protected ILog Logger { get; set; }
        protected IDataServiceClient Data { get; set; }

        #endregion

        /// <summary>
        /// Brokers currently connected; it is read and changed only under ConnectionLock.
        /// </summary>
        private List<FusionBroker> DeviceList;
        private IDI Di;
		

		private readonly object ConnectionLock = new object();

        [ImportingConstructor]
		public FusionDetector(IDI di,ILog logger,IDataServiceClient dataService)
        {
            // A second construction throws before any field is set, so the first detector stays in
            // Instance.
            if (Instance != null)
            {
				throw new InvalidOperationException("Only one FusionDetector may be instantiated");
			}

			DeviceList = new List<FusionBroker>();
			Di = di;
			Logger = logger;
			Data = dataService;

			Instance = this;
        }

        

        public void Startup(IgnitionMainViewModel rootViewModel)
        {
			// Instantiate the device connection
			dc = DeviceConnector.Instance();
			// Credentials are set only when the connector exists; WatchForConnectionChange still
			// fetches the connector itself.
			if(dc != null)
			{
				dc.Email = "deviceuser@vendor.example";
				dc.Password = wValue;
			}

			// Only a wait that ran to completion handles the device; a faulted wait handles
			// nothing and starts no further listening.
			WatchForConnectionChange(Enums.ConnectedState.Connected).ContinueWith(result =>
			{
				if (result.Status == TaskStatus.RanToCompletion)
				{
					OnDeviceConnection();
				}
			});

        }

        public void Shutdown()
        {
        }

		private string wValue{
			get{
				return "DEVICE_PASSWORD_PLACEHOLDER";
			}
		}
        public async Task WatchForConnectionChange(Enums.ConnectedState desiredState)
        {
            var connector = EdgeDeviceLibrary.DeviceConnector.Instance();
            // For example, Connected gives true, so the loop below keeps waiting while
            // IsDeviceConnected(false) returns false.
            var asBoolDesiredState = desiredState == Enums.ConnectedState.Connected ? true : false;
            // There is no timeout: the state is checked every 500 ms until it matches.
            while (connector.IsDeviceConnected(false) != asBoolDesiredState)
            {
                await Task.Delay(500);
            }
        }
        protected async void OnDeviceConnection()
        {
            // Need to Block List editing to avoid concurrency errors.
            // I can also safely fire the disconnect event from the same lock since emergency disconnection could happen in another thread from this one
            //  So must be sure that the list isn't being edited anywhere else otherwise race conditions could occur.
            Action connectDelegate = () => { };
            // Only the decision is made under the lock, and the chosen action runs after the lock
            // is released at the call to connectDelegate().
            lock (ConnectionLock)
            {
                // While the application is exiting, the action stays empty and no broker is
                // created.
                if (!AppBootstrapper.Exiting)
                {
                    // This async lambda has no await, so it runs to completion synchronously
                    // inside connectDelegate() on the calling thread, and the inner lock is taken
                    // afresh.
                    connectDelegate = new System.Action(
					  async () =>
					  {
							try
							{
								var device = new FusionBroker(new TaskDataServiceConsumer(Data), Di.New<IHandshaking>(), Logger, this.SessionToken);
								Di.Satisfy(device);
								//Cache the items connection
								lock (ConnectionLock)
								{
									DeviceList.Add(device);
								}

								//Raise the event
								RaiseConnect(device);
							}
							catch (Exception ex)
							{
								// Failures in creating, satisfying or announcing the broker all
								// end here; if a Connect handler throws, the broker is already in
								// DeviceList.
								RaiseFailure(ex);
							}
					  	}
					  );
				}			  
                
            }
            connectDelegate();
        }

        public void OnDeviceDisconnection(DeviceConnector device)
        {
            Action disconnectDelegate = () => { };
            lock (ConnectionLock)
            {
                // SingleOrDefault throws if two cached brokers share a serial number; with no
                // match, no Disconnect is raised.
                var cachedInstance = DeviceList.SingleOrDefault(a => a.SerialNumber == device.SerialNumber);
                if (cachedInstance != null)
                {
                    DeviceList.Remove(cachedInstance);
                    disconnectDelegate = new System.Action(
                      delegate ()
                      {
                          //Raise the event
                          RaiseDisconnect(cachedInstance);
                      }
                    );
                }
            }
            // Runs outside the lock, so Disconnect handlers can call back into the detector
            // without blocking on ConnectionLock.
            disconnectDelegate();
            // Polling restarts whether or not a broker was found for the serial number.
            ListenForConnection();
        }

        /// <summary>
        /// this task will wait for a connected state from the edge driver then run the connection event
        /// </summary>
        private void ListenForConnection()
        {
            WatchForConnectionChange(Enums.ConnectedState.Connected).ContinueWith(result =>
            {
                if (result.Status == TaskStatus.RanToCompletion)
                {
                    OnDeviceConnection();
                }
            });
        }
        /// <summary>
        /// A Broker has arrived, notify all over devices to load
        /// </summary>
        private void RaiseConnect(IDeviceBroker device)
        {
            // Copying the event to a local means a handler removed on another thread between the
            // check and the call cannot cause a call on null.
            DeviceDetectionDelegate handler = Connect;
            if (handler != null)
            {
                handler(device);
            }
        }
        ///<summary>
        /// A Broker has left, notify all over devices that have been unloaded
        /// </summary>
        private void RaiseDisconnect(IDeviceBroker device)
        {
            DeviceDetectionDelegate handler = Disconnect;
            if (handler != null)
            {
                handler(device);
            }
        }
        /// <summary>
        /// A failure has occured, notify all
        /// </summary>
        private void RaiseFailure(Exception ex)
        {
            ExceptionDelegate handler = Failure;
            if (handler != null)
            {
                handler(ex);
            }
        }
		/// <summary>
		/// Set at the end of the constructor, so it stays null until the shared detector has been
		/// created.
		/// </summary>
		public static FusionDetector Instance { get; private set; }
    }
}
