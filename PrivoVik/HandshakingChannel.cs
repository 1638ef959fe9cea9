/*
 * Client-side proxy for the handshaking service: it creates a WCF channel lazily from an endpoint
 * configuration named after the configured endpoint, then forwards token and negotiation calls.
 * Both calls turn a remote UpdateFault into a fault with a new reason and no stack traces, and
 * wrap any other exception in a new UpdateFault fault. NewToken resets the shared session token
 * before asking for a new one. It returns the new token without storing it.
 */
using System;
using System.ComponentModel.Composition;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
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

    [Export(typeof(IHandshaking))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class HandshakingChannel : IHandshaking
    {
        Lazy<IHandshaking> _Client;
        ChannelFactory<IHandshaking> Channel;

        /// <summary>
        /// Fixed at construction, for example an endpoint of "Prod" gives
        /// "BasicHttpBinding_IHandshakingProd".
        /// </summary>
        string BindingId;

        protected IHandshaking Client
        {
            get { return _Client.Value; }
        }

        [Import(RequiredCreationPolicy = System.ComponentModel.Composition.CreationPolicy.Shared)]
        protected ILog Logger { get; set; }

        /// <summary>
        /// Written by NewToken before each token request.
        /// </summary>
        [Import]
        protected ISessionToken SessionToken { get; set; }

        [ImportingConstructor]
        public HandshakingChannel(IEndpointConfig endpointConfig)
        {
            BindingId = String.Format("BasicHttpBinding_IHandshaking{0}", endpointConfig.Endpoint);
            _Client = new Lazy<IHandshaking>(CreateClient);
        }

        public String NewToken(string platform)
        {
            try
            {
                // Set before the call so that any Token header added to this request carries
                // "UNSET" rather than an earlier session's token. The returned token is not
                // written back here, so storing it is up to the caller.
                SessionToken.Token = "UNSET";
                return Client.NewToken(platform);
            }
            catch (FaultException<UpdateFault> ex)
            {
                throw UpdateFault.Rethrow
                    (ex, $"New session failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception ex)
            {
                throw UpdateFault.Throw(ex, "Establishing session with the server failed");
            }
        }

        /// <summary>
        /// Passes input and context through unchanged; failures are handled as in NewToken.
        /// </summary>
        public string Negotiate(string input, string context)
        {
            try
            {
                return Client.Negotiate(input, context);
            }
            catch (FaultException<UpdateFault> ex)
            {
                throw UpdateFault.Rethrow
                    (ex, $"Negotiate failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception ex)
            {
                throw UpdateFault.Throw(ex, "Encryption negotiation with the server failed");
            }
        }

        /// <summary>
        /// Runs once, on the first Client access; the factory is kept in Channel.
        /// </summary>
        private IHandshaking CreateClient()
        {
            Channel = new ChannelFactory<IHandshaking>(BindingId);
            return Channel.CreateChannel();
        }
    }
}
