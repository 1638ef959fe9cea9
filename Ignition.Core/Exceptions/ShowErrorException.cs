/*
 * Text is the message, plus ": " and the inner exception's message when one is given.
 */
using System;

namespace Ignition.Core.Exceptions
{
    public class ShowErrorException : Exception
    {
        public ShowErrorException(string message, Exception ex = null)
            : base(message + (ex == null ? "" : ": " + ex.Message))
        {
        }
    }
}
