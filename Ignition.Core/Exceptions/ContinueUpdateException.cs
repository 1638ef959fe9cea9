using System;

namespace Ignition.Core.Exceptions
{
    /// <summary>
    /// Ends a session on purpose so that the user continues the update with the device as it now is.
    /// </summary>
    public class ContinueUpdateException : ShowErrorException
    {
        public ContinueUpdateException(string message, Exception ex = null) : base(message, ex)
        {
        }
    }
}
