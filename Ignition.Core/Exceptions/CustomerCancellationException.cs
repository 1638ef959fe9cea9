/*
 * Error for a customer cancellation, built like ShowErrorException. Only the inner exception's
 * message is kept.
 */
using System;

namespace Ignition.Core.Exceptions
{
    public class CustomerCancellationException : ShowErrorException
    {
        public CustomerCancellationException(string message, Exception ex = null)
            : base(message + (ex == null ? "" : ": " + ex.Message))
        {
        }
    }
}
