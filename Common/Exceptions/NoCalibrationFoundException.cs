using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// To be catched when no matching calibration metaobjects (samples, floors, curve models) are found
    /// </summary>
    public class NoCalibrationFoundException : IxravoException
    {
        public NoCalibrationFoundException() : base()
        {
        }

        public NoCalibrationFoundException(string message) : base(message)
        {
        }

        public NoCalibrationFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public NoCalibrationFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
