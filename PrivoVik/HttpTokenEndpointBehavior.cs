/*
 * Endpoint behavior that installs the token message inspector on WCF client runtimes, with a
 * configuration extension element so the behavior can be named in configuration. Only the client
 * hook does work; the binding, dispatch and validation hooks are empty. The session token object
 * is resolved from the dependency locator when the behavior is applied.
 */
using PrivoVik;
using System;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using Common;
using Common.Interfaces;

namespace PrivoVik
{
    public class HttpTokenEndpointBehavior : IEndpointBehavior
    {
        #region IEndpointBehavior Members
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            return;
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Resolved once per endpoint being set up. Later token changes still reach requests
            // because the inspector reads the object's Token property at each send.
            var sessionToken = DILocator.Instance.One<ISessionToken>();
            var tokenInspector = new ClientTokenMessageInspector(sessionToken);
            clientRuntime.MessageInspectors.Add(tokenInspector);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            return;
        }

        public void Validate(ServiceEndpoint endpoint)
        {
            return;
        }
        #endregion
    }

    public class HttpTokenEndpointBehaviorExtensionElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(HttpTokenEndpointBehavior); }
        }

        /// <summary>
        /// Each call returns a new behavior instance.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new HttpTokenEndpointBehavior();
        }
    }
}
