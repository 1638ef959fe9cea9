/*
 * Joins a message and another exception's message with ": ", and reports the stack trace string it
 * was given.
 */
using System;

namespace Ignition.Core.Exceptions
{
    public class PackageException : Exception
    {
        private readonly string _StackTrace;

        /// <summary>
        /// Returns the supplied string rather than this exception's own trace.
        /// </summary>
        public override string StackTrace => _StackTrace;

        public PackageException(string message, string exceptionMessage, string stackTrace)
            : base(message + ": " + exceptionMessage)
        {
            _StackTrace = stackTrace;
        }
    }
}
