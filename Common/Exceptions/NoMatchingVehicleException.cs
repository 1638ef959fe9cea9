/*
 * Defines an IxravoException subtype for failed vehicle lookups, with four constructors that only
 * pass their arguments on to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// To be catched when no matching vehicle is found
    /// </summary>
    public class NoMatchingVehicleException : IxravoException
    {
        public NoMatchingVehicleException() : base()
        {
        }

        public NoMatchingVehicleException(string message) : base(message)
        {
        }

        public NoMatchingVehicleException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor; the base restores message and inner exception from the
        /// serialized data.
        /// </summary>
        public NoMatchingVehicleException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
