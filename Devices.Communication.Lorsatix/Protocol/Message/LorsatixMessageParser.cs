/*
 * Parses the plain Lorsatix reply, which is exactly one byte, into a LorsatixMessage. Because
 * MinimumBytesNeededToInfer is 0 and Understood always returns true, it accepts any stream.
 * DropPackets discards nothing and returns null.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using Common;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Protocol.Message;

namespace Devices.Communication.Lorsatix.Protocol.Message
{
    [Export(typeof(IMessageParser))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class LorsatixMessageParser : IMessageParser
    {
        #region IMessageParser
        /// <summary>
        /// Minimum amount of bytes to successfully infer the message length
        /// </summary>
        public int MinimumBytesNeededToInfer { get { return 0; } }

        public long Mode { get { return Enums.LORSATIX; } }

        public ProtocolMessage DropPackets(Stream device)
        {
            return null;
        }

        /// <summary>
        /// Read one message worth of binary into a LorsatixMessage Structure.
        /// </summary>
        public ProtocolMessage Parse(Stream inputStream, PartiallyReceivedMessage incomplete)
        {
            // Reads one byte and ignores the partial-message argument. The Read count is not
            // checked, so with no byte available the message holds 0.
            var buf = new byte[1];
            inputStream.Read(buf, 0, buf.Length);
            return new LorsatixMessage(buf);
        }

        public ProtocolMessage ParseAs(Stream inputStream, Type expectedType)
        {
            throw new NotImplementedException();
        }

        public bool Understood(Stream inputStream)
        {
            return true;
        }
        #endregion
    }
}
