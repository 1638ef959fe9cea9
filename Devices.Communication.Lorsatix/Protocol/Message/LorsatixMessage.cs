/*
 * Holds a one-byte device reply, exposed as Response. The parameterless form starts with a single
 * zero byte and zero bytes read.
 */
using Devices.Common.Protocol.Message;

namespace Devices.Communication.Lorsatix.Protocol.Message
{
    public class LorsatixMessage : ProtocolMessage
    {
        public LorsatixMessage() : base(new byte[1], 0) { }
        public LorsatixMessage(byte[] buffer, int? bytesReadFromStream = null) : base(buffer, bytesReadFromStream) { }

        public byte Response { get { return RawContent[0]; } }
    }
}
