using System;

namespace Common.Exceptions
{
    /// <summary>
    /// To be catched when duplicate entries are ecountered at queried data services
    /// </summary>
    public class DuplicateException : Exception
    {
        public DuplicateException(string message = null, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
