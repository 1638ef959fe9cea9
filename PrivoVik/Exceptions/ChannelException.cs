/*
 * Exception that carries a separate error message and a stack trace captured as text, alongside
 * the base exception message.
 */
using System;

namespace PrivoVik.Exceptions
{
    public class ChannelException : Exception
    {
        public string ErrorMessage
        {
            get;
            private set;
        }

        public string StackTrace
        {
            get;
            private set;
        }

        /// <summary>
        /// The base Message comes from exceptionMessage, not from message.
        /// </summary>
        public ChannelException(string message, string exceptionMessage, string stackTrace)
            : base(exceptionMessage)
        {
            ErrorMessage = message;
            StackTrace = stackTrace;
        }
    }
}
