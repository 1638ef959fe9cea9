using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// An exception that indicates a bike could not be found for a user logged in to the cloud service
    /// </summary>
    public class NoBikeFoundForUserException : IxravoException
    {
        /// <summary>
        /// Default Exception constructor
        /// </summary>
        public NoBikeFoundForUserException() { }

        /// <summary>
        /// Default Exception constructor with a custom message
        /// </summary>
        /// <param name="message">A custom message associated with the exception instance.</param>
        public NoBikeFoundForUserException(string message) : base(message) { }

        /// <summary>
        /// Default Exception constructor with a custom message and inner exception
        /// </summary>
        /// <param name="message">A custom message associated with the exception instance.</param>
        /// <param name="innerException">An inner exception that results in this exception being thrown.</param>
        public NoBikeFoundForUserException(string message, Exception innerException) : base(message, innerException) { }
        public NoBikeFoundForUserException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
    /// <summary>
    /// An exception that is thrown when the provided file is in the wrong format
    /// </summary>
    public class InvalidFileException : IxravoException
    {
        /// <summary>
        /// Default Exception constructor
        /// </summary>
        public InvalidFileException() { }

        /// <summary>
        /// Default Exception constructor with a custom message
        /// </summary>
        /// <param name="message">A custom message associated with the exception instance.</param>
        public InvalidFileException(string message) : base(message) { }

        /// <summary>
        /// Default Exception constructor with a custom message and inner exception
        /// </summary>
        /// <param name="message">A custom message associated with the exception instance.</param>
        /// <param name="innerException">An inner exception that results in this exception being thrown.</param>
        public InvalidFileException(string message, Exception innerException) : base(message, innerException) { }
        public InvalidFileException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// An exception that is thrown when a Dashware Server request specifies an invalid Slot Number
    /// </summary>
    public class InvalidSlotNumberException : IxravoException
    {
        /// <summary>
        /// Default Exception constructor
        /// </summary>
        public InvalidSlotNumberException() { }

        /// <summary>
        /// Default Exception constructor with a custom message
        /// </summary>
        /// <param name="message">A custom message associated with the exception instance.</param>
        public InvalidSlotNumberException(string message) : base(message) { }

        /// <summary>
        /// Default Exception constructor with a custom message and inner exception
        /// </summary>
        /// <param name="message">A custom message associated with the exception instance.</param>
        /// <param name="innerException">An inner exception that results in this exception being thrown.</param>
        public InvalidSlotNumberException(string message, Exception innerException) : base(message, innerException) { }
        public InvalidSlotNumberException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

}
