/*
 * Keeps the standard message and inner exception, plus an arbitrary feedback receiver object,
 * which is null when none is passed.
 */
using System;

namespace Ignition.Core.Exceptions
{
    public class DeviceInterrogationException : Exception
    {
        public object FeedbackReceiver { get; private set; }

        public DeviceInterrogationException(string message, object feedbackReceiver = null, Exception innerException = null) : base(message, innerException)
        {
            FeedbackReceiver = feedbackReceiver;
        }
    }
}
