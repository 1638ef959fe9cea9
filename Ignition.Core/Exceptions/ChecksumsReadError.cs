using System;

namespace Ignition.Core.Exceptions
{
    /// <summary>
    /// The device's checksums file could not be read; keeps the text that failed.
    /// </summary>
    public class ChecksumsReadError : Exception
    {
        public string ChecksumsText { get; private set; }

        public ChecksumsReadError(string checksumsText, string message, Exception innerException)
            : base(message, innerException)
        {
            ChecksumsText = checksumsText;
        }
    }
}
