using System;

namespace Ignition.Core.Exceptions
{
    /// <summary>
    /// The device has no room for the update. The message is "message::instructions".
    /// </summary>
    public class FileSizeException : ShowErrorException
    {
        public FileSizeException(string message) : base(message)
        {
        }
    }
}
