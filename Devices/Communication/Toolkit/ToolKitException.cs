/*
 * Exception raised by ToolkitResult.Throws when a result's getter is read after a failure. The
 * original error is carried as the inner exception.
 */
namespace Devices.Communication.Toolkit
{
    using System;

    public class ToolkitException : Exception
    {
        public ToolkitException(String message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
