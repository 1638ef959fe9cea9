/*
 * Bundles a serial string, a command and separate write and read timeout values into one value.
 */
using Edge.Common;
using Edge.Exceptions;
using Edge.USB;
using ProteusCommand;

namespace USBAssembly
{
    public struct IssueCommandData
    {
        public string serial;
        public BaseCommand cmd;
        public double timeoutMillisecondsWrite;
        public double timeoutMillisecondsRead;
    }
}
