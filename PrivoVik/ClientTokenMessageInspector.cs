/*
 * Adds the current session token as a "Token" HTTP header to outgoing WCF client requests. If the
 * message already has HTTP request properties, the header is written only when no user-agent
 * header is set. Otherwise a new property set holding the header is attached. Replies pass through
 * unchanged. The token is read at send time, so changes to the shared session object reach later
 * requests.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Common;
using Common.Interfaces;

namespace PrivoVik
{
    public class ClientTokenMessageInspector : IClientMessageInspector
    {
        private ISessionToken SessionToken;

        public ClientTokenMessageInspector(ISessionToken sessionToken)
        {
            SessionToken = sessionToken;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            return;
        }

        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel)
        {
            HttpRequestMessageProperty httpRequestMessage;
            object httpRequestObject;

            if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestObject))
            {
                httpRequestMessage = httpRequestObject as HttpRequestMessageProperty;
                if (null != httpRequestMessage && string.IsNullOrEmpty(httpRequestMessage.Headers["user-agent"]))
                {
                    // The indexer overwrites any Token header already present rather than adding a
                    // second one.
                    httpRequestMessage.Headers["Token"] = SessionToken.Token;
                }
            }
            else
            {
                httpRequestMessage = new HttpRequestMessageProperty();
                httpRequestMessage.Headers.Add("Token", SessionToken.Token);
                request.Properties.Add(HttpRequestMessageProperty.Name, httpRequestMessage);
            }
            // No correlation state is needed, since AfterReceiveReply does nothing with it.
            return null;
        }
    }
}
