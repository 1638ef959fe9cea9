/*
 * Client-side proxy for the update service: it lazily opens a WCF channel from an endpoint
 * configuration named after the configured endpoint, then forwards update checks, installation
 * receipts and log entries. Before an update check whose query mentions an update location, it
 * sends a separate log entry built from fields of that query. Remote UpdateFault faults are logged
 * and re-raised under a new reason with their stack traces kept. Any other exception is logged and
 * rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Linq;
using System.Security;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Collections;
using Common;
using Common.Interfaces;
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace PrivoVik
{
    using System.IO.Pipes;
    using System.Net.NetworkInformation;
    using System.Resources;

    [Export(typeof(IUpdate))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdateChannel : IUpdate, IWcfClientBinding
    {
        ChannelFactory<IUpdate> Channel;

        /// <summary>
        /// Settable, but read only when the Lazy runs CreateClient, so a value set after the first
        /// remote call has no effect.
        /// </summary>
        public String BindingId { get; set; }

        Lazy<IUpdate> _Client;
        protected IUpdate Client
        {
            get { return _Client.Value; }
        }

        [Import(RequiredCreationPolicy = System.ComponentModel.Composition.CreationPolicy.Shared)]
        protected ILog Logger { get; set; }

        [ImportingConstructor]
        public UpdateChannel(IEndpointConfig endpointConfig)
        {
            BindingId = String.Format("BasicHttpBinding_IUpdate{0}", endpointConfig.Endpoint);

            _Client = new Lazy<IUpdate>(CreateClient);
        }

        public Installation CheckForUpdates(String token, String jsonQuery)
        {
            try
            {
                // A plain substring test, so "UpdateLocation" anywhere in the query text, not only
                // as a key, triggers the extra log call.
                if (jsonQuery.Contains("UpdateLocation"))
                {

                    // Text that is not a JSON object leaves data null, and the TryGetValue call
                    // below throws; the general catch logs and rethrows that.
                    var data = JsonConvert.DeserializeObject(jsonQuery) as IDictionary<string, JToken>;
                    JToken tokenvalue = "";
                    // A missing key leaves tokenvalue null, and the ?. then yields null, which
                    // adds nothing to the text. For example, without StartingVersion the entry
                    // reads "Starting Version:  UpdateVersion: ...".
                    data.TryGetValue( "SerialNumber", out tokenvalue );
                    string bayId = tokenvalue?.ToString();
                    data.TryGetValue( "UpdateLocation", out tokenvalue );
                    string logString = tokenvalue?.ToString();
                    logString = "Update Agent Update Information. ";
                    data.TryGetValue( "StartingVersion", out tokenvalue );
                    logString += "Starting Version: " + tokenvalue?.ToString();
                    data.TryGetValue( "UpdateVersion", out tokenvalue );
                    logString += " UpdateVersion: " + tokenvalue?.ToString();
                    data.TryGetValue( "CompletedTime", out tokenvalue );
                    logString += " Completed Time: " + tokenvalue?.ToString();

                    // With versions 1.0 and 1.1, logData reads "Update Agent Update Information.
                    // Starting Version: 1.0 UpdateVersion: 1.1 Completed Time: ...". It is sent at
                    // level info, with the SerialNumber value as bayId.
                    var json = JsonConvert.SerializeObject(
                        new {
                            bayId = bayId,
                            logData = logString,
                            logLevel = "info"
                        });
                    // Sent before the update check; if it fails, CheckForUpdates is never called
                    // and the failure goes to the catch blocks.
                    Client.Log(json);
                }

                return Client.CheckForUpdates(token, jsonQuery);
            }
            catch (FaultException<UpdateFault> fault)
            {
                Logger.ExceptionReport(fault, "UpdateChannel caught exception running remote CheckForUpdates!");

                // Passing true keeps the remote detail, stack traces included.
                throw
                    UpdateFault.Rethrow
                        (fault, "CheckForUpdates Failed on Server", true);
            }
            catch (Exception exception)
            {
                Logger.ExceptionReport(exception, "UpdateChannel caught exception running remote CheckForUpdates!");
                // A plain throw rethrows the same exception, unwrapped and with its original stack
                // trace.
                throw;
            }
        }

        /// <summary>
        /// Forwards the receipt arguments unchanged; failures are handled as in CheckForUpdates.
        /// </summary>
        public string InstallationReceipt(String installationId, String addons, Boolean isSuccess, String metadata, String token)
        {
            try
            {
                return Client.InstallationReceipt(installationId, addons, isSuccess, metadata, token);
            }
            catch (FaultException<UpdateFault> fault)
            {
                Logger.ExceptionReport(fault, "UpdateChannel caught exception running remote InstallationReceipt!");

                throw
                    UpdateFault.Rethrow
                        (fault, "InstallationReceipt Failed on Server", true);
            }
            catch (Exception exception)
            {
                Logger.ExceptionReport(exception, "UpdateChannel caught exception running remote InstallationReceipt!");
                throw;
            }
        }

        /// <summary>
        /// Sends the JSON text as given, with the same failure handling as the other calls.
        /// </summary>
        public void Log(String jsonQuery)
        {
            try
            {
                Client.Log(jsonQuery);
            }
            catch (FaultException<UpdateFault> fault)
            {
                Logger.ExceptionReport(fault, "UpdateChannel caught exception running remote Log!");

                throw
                    UpdateFault.Rethrow
                        (fault, "CheckForUpdates Failed on Server", true);
            }
            catch (Exception exception)
            {
                Logger.ExceptionReport(exception, "UpdateChannel caught exception running remote Log!");
                throw;
            }
        }

        /// <summary>
        /// Runs once through the Lazy, using BindingId as it stands at that moment.
        /// </summary>
        private IUpdate CreateClient()
        {
            Channel = new ChannelFactory<IUpdate>(BindingId);
            return Channel.CreateChannel();
        }
    }
}
