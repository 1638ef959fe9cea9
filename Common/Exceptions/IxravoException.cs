using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// Provides root generic exception type, used to throw exceptions for certain Application logic
    /// scenarios. Uses InnerException to hold original exception where description/stacktrace may be pre-existing
    /// when instantiating newer <see cref="Exception"/>s when catched at middle levels within the application flow
    /// where further logic or description/data values is desired or featured.
    /// </summary>
    public class IxravoException : Exception
    {
        public IxravoException() : base()
        {
        }

        public IxravoException(string message) : base(message)
        {
        }

        public IxravoException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public IxravoException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
