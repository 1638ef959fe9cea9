/*
 * Interprets an acknowledgement whose first eight bytes hold the stream and sequence IDs as
 * big-endian 32-bit values. Each ID reads as null until enough bytes have arrived.
 */
using Common;
using Devices.Common.Protocol.Message;
using Devices.Communication.Lorsatix.Protocol.Command;

namespace Devices.Communication.Lorsatix.Protocol.Message
{
    public class LorsatixRpcAckMessage : ProtocolMessage
    {
        public uint? StreamId
        {
            get
            {
                if (RawContent == null || RawContent.Length < 4 || BytesReadFromStream < 4)
                {
                    return null;
                }
                return BinaryHelper.ReadBigEndianUInt(RawContent, 0);
            }
        }
        public uint? SequenceId
        {
            get
            {
                if (RawContent == null || RawContent.Length < 8 || BytesReadFromStream < 8)
                {
                    return null;
                }
                return BinaryHelper.ReadBigEndianUInt(RawContent, 4) ;
            }
        }

        /// <summary>
        /// A missing field is replaced by the bitwise complement of the command's own value, which
        /// can never equal it. So a short reply is not an ack for a command whose IDs are set.
        /// IsNack is simply the negation.
        /// </summary>
        public bool IsAck(LorsatixXmlRpcCommand origin)
        {
            return origin.StreamId == (StreamId ?? ~origin.StreamId) &&
                   origin.SequenceId == (SequenceId ?? ~origin.SequenceId);
        }

        public bool IsNack(LorsatixXmlRpcCommand origin) { return !IsAck(origin); }
    }
}
