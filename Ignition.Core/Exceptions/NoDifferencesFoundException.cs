/*
 * Exception with no message or data, signalling that no differences were found.
 */
using System;

namespace Ignition.Core.Exceptions
{
    public class NoDifferencesFoundException : Exception
    {
        public NoDifferencesFoundException()
            : base()
        {

        }
    }
}
