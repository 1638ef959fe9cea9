/*
 * Data-contract fault detail for handshake failures, carrying an error message and a shortened
 * copy of the token. Throw builds the detail and wraps it in a FaultException, which the caller
 * then throws.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.ServiceModel;

namespace PrivoVik.Faults
{
    [DataContract]
    public class HandshakeFault
    {
        private String _Token;
        private String _ErrorMessage;

        /// <summary>
        /// Keeps at most the first 50 characters of the token: an 80-character token is cut to 50,
        /// and a 20-character one is kept whole. The exception is returned, not thrown.
        /// </summary>
        public static FaultException<HandshakeFault> Throw(String errorMessage, String token)
        {
            String truncatedToken;
            if (token.Length > 50)
                truncatedToken = token.Substring(0, 50);
            else
                truncatedToken = token;

            var f = new HandshakeFault
            {
                ErrorMessage = errorMessage,
                Token = truncatedToken
            };

            return new FaultException<HandshakeFault>(f);
        }

        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return _ErrorMessage;
            }
            set
            {
                _ErrorMessage = value;
            }
        }

        [DataMember]
        public string Token
        {
            get
            {
                return _Token;
            }
            set
            {
                _Token = value;
            }
        }
    }
}
