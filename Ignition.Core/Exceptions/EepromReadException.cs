/*
 * Plain exception whose optional message and inner exception go straight to the base.
 */
using System;

namespace Ignition.Core.Exceptions
{
    public class EepromReadException : Exception
    {
        public EepromReadException(string message = null, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
