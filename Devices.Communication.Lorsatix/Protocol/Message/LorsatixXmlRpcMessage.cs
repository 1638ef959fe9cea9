/*
 * Decodes a frame laid out as an 8-byte field at CIPHER_START, a 4-byte flags word, 4-byte stream
 * and sequence IDs, a UTF-8 payload and a 4-byte trailing CRC, read big-endian. Each accessor
 * returns null, empty, -1 or 0 until BytesReadFromStream covers its field, so partially received
 * frames can be queried safely. IsPausedOnEscapeSequence is set by LorsatixXmlRpcMessageParser to
 * carry an unfinished PSlip escape into the next parse.
 */
using System;
using System.Text;
using Common;
using Devices.Common.Protocol.Message;
using Devices.Communication.Lorsatix.Protocol.Command;

namespace Devices.Communication.Lorsatix.Protocol.Message
{
    public class LorsatixXmlRpcMessage : ProtocolMessage
    {
        /// <summary>
        /// Is the underlying stream currently reading from an escape sequence
        /// </summary>
        internal bool IsPausedOnEscapeSequence = false;

        const int CIPHER_START = 0;
        const int FLAG_START = 8;
        const int STREAM_ID_START = 12;
        const int SEQUENCE_ID_START = 16;
        const int HEADER_SIZE = FLAG_START + 4;
        const int FOOTER_SIZE = 4;
        /// <summary>
        /// FRAME_SIZE is 16, the header plus the CRC. The ID, payload and content accessors need
        /// 24, which adds the two 4-byte IDs.
        /// </summary>
        const int FRAME_SIZE = HEADER_SIZE + FOOTER_SIZE;

        public LorsatixXmlRpcMessage() { }

        public uint? Flags
        {
            get
            {
                if (RawContent == null || RawContent.Length < HEADER_SIZE || BytesReadFromStream < HEADER_SIZE)
                {
                    return null;
                }
                return BinaryHelper.ReadBigEndianUInt(RawContent, FLAG_START);
            }
        }

        public uint? TailCrc
        {
            get
            {
                if (RawContent == null || RawContent.Length < FRAME_SIZE || BytesReadFromStream < FRAME_SIZE)
                {
                    return null;
                }
                // The CRC is taken from the last four bytes actually read, so it follows the
                // payload whatever its length.
                return BinaryHelper.ReadBigEndianUInt(RawContent, BytesReadFromStream - FOOTER_SIZE);
            }
        }

        public uint? StreamId
        {
            get
            {
                if (RawContent == null || RawContent.Length < HEADER_SIZE + 8 + FOOTER_SIZE || BytesReadFromStream < HEADER_SIZE + 8 + FOOTER_SIZE)
                {
                    return null;
                }
                return BinaryHelper.ReadBigEndianUInt(RawContent, STREAM_ID_START);
            }
        }
        public uint? SequenceId
        {
            get
            {
                if (RawContent == null || RawContent.Length < HEADER_SIZE + 8 + FOOTER_SIZE || BytesReadFromStream < HEADER_SIZE + 8 + FOOTER_SIZE)
                {
                    return null;
                }
                return BinaryHelper.ReadBigEndianUInt(RawContent, SEQUENCE_ID_START);
            }
        }

        public string Payload
        {
            get
            {
                // Payload decodes RawContent from offset 20 up to its last four bytes. Example: a
                // 30-byte frame yields 6 content bytes at offset 20, and ContentLength gives the
                // same 30 − 24 = 6. Exactly 24 bytes gives an empty payload.
                if (BytesReadFromStream <= HEADER_SIZE + 8 + FOOTER_SIZE)
                {
                    return string.Empty;
                }

                return Encoding.UTF8.GetString(RawContent, HEADER_SIZE + 8, RawContent.Length - HEADER_SIZE - 8 - FOOTER_SIZE);
            }
        }

        public int ContentStart
        {
            get
            {
                if (BytesReadFromStream < HEADER_SIZE + 8 + FOOTER_SIZE)
                {
                    return -1;
                }
                return HEADER_SIZE + 8;
            }
        }
        public int ContentLength
        {
            get
            {
                if (BytesReadFromStream < HEADER_SIZE + 8 + FOOTER_SIZE)
                {
                    return 0;
                }
                return BytesReadFromStream - HEADER_SIZE - 8 - FOOTER_SIZE;
            }
        }

        /// <summary>
        /// WriteToBuffer advances the command's SequenceId after sending, so the reply is matched
        /// against SequenceId − 1. Without both IDs the reply is not an ack.
        /// </summary>
        public bool IsAck(LorsatixXmlRpcCommand origin)
        {
            if (StreamId == null || SequenceId == null)
            {
                return false;
            }
            uint sequenceID = origin.SequenceId - 1;
            return origin.StreamId == (StreamId ?? ~origin.StreamId) &&
                sequenceID == (SequenceId ?? ~sequenceID);
        }
        /// <summary>
        /// A reply whose payload is the single character ! marks a rejection.
        /// </summary>
        public bool IsNack() { return Payload == "!"; }

        protected override string VirtualToString()
        {
            return $"StreamID {StreamId:X4}, SequenceID {SequenceId:X4}";
        }
    }
}
