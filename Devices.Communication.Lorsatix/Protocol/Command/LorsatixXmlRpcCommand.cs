/*
 * Carries a payload stream that is sent in sequenced chunks, with chunk building delegated to
 * static hooks. ReadyData lazily asks PacketizeInit for the next chunk from the current stream
 * position. WriteToBuffer hands that chunk to Packetizer, then advances SequenceId and clears the
 * cache, so each call emits the following chunk. Rewind undoes the last advance by seeking back to
 * where that chunk began, so the same chunk is rebuilt under the same sequence ID.
 */
using System;
using System.IO;
using Common.Interfaces;
using Devices.Common.Protocol.Command;

namespace Devices.Communication.Lorsatix.Protocol.Command
{
    public class LorsatixXmlRpcCommand : ProtocolCommand, IDisposable
    {
        public static Func<byte[], byte[], ushort, int> Packetizer;
        public const int SEQUENCE_SIZE = 8192;
        public static Func<Stream, uint, uint, byte[]> PacketizeInit;

        /// <summary>
        /// Reading this property builds ReadyData if it is not cached. Example: with a 100-byte
        /// chunk it is 2 + 32 + 4 + 100 + 4 + 8192 = 8334.
        /// </summary>
        public override int PacketSize { get { return 2 + 32 + 4 + ReadyData.Length + 4 + SEQUENCE_SIZE; } }
        public bool ExpectsFeedback { get; set; }
        public System.IO.BinaryReader Command { get; private set; }

        protected Stream CommandStream { get { return Command.BaseStream; } }

        #region Sharding

        /// <summary>
        /// An empty payload counts as complete once SequenceId is nonzero, which from a zero start
        /// means after at least one write. Otherwise the command is complete when the stream is
        /// fully consumed.
        /// </summary>
        public virtual bool IsComplete { get { return (CommandStream.Length == 0 ? (SequenceId != 0) : RemainingLength == 0); } }

        public virtual int RemainingLength { get { return (int)(CommandStream.Length - CommandStream.Position); } }
        protected virtual byte[] ReadyData
        {
            get
            {
                if (_ReadyData == null)
                {
                    // With nothing left to send and no stream ID, an empty chunk is cached without
                    // calling PacketizeInit.
                    if (RemainingLength == 0 && StreamId == null)
                    {
                        _ReadyData = new byte[0] {};
                    }
                    else
                    {
                        // Remembers where this chunk starts so Rewind can return here, and passes
                        // a null StreamId as 0xFFFFFFFF. If PacketizeInit is unset, the cache
                        // stays null and the next access tries again.
                        PreviousCommandStart = this.Command.BaseStream.Position;
                        _ReadyData = PacketizeInit?.Invoke(this.Command.BaseStream, StreamId ?? 0xFFFFFFFF, SequenceId);
                    }
                }
                return _ReadyData;
            }
        }
        
        protected byte[] _ReadyData =null;
        #endregion

        long PreviousCommandStart = -1;
        public uint? StreamId { get; private set; }
        public UInt32 SequenceId { get; protected set; }

        public LorsatixXmlRpcCommand(System.IO.BinaryReader command, uint? streamId, UInt32 sequenceId = 0)
        {
            // A null reader is replaced by one over an empty MemoryStream, so Command is never
            // null.
            Command = command ?? new System.IO.BinaryReader(new System.IO.MemoryStream(0));
            StreamId = streamId;
            SequenceId = sequenceId;
        }

        public void Dispose()
        {
            if (Command != null)
                Command.Dispose();
        }

        /// <summary>
        /// Disposes the previous reader before taking the new payload, then resets the stream and
        /// sequence IDs.
        /// </summary>
        public void SetPayload(System.IO.BinaryReader command, uint? streamId = null, UInt32 sequenceId = 0)
        {
            if (Command != null)
                Command.Dispose();
            Command = command ?? new System.IO.BinaryReader(new System.IO.MemoryStream(0));
            StreamId = streamId;
            SequenceId = sequenceId;
        }


        /// <summary>
        /// Meaningful only after a chunk has been built, since PreviousCommandStart starts at -1.
        /// </summary>
        public void Rewind()
        {
            Command.BaseStream.Seek(PreviousCommandStart, System.IO.SeekOrigin.Begin);
            _ReadyData = null;
            --SequenceId;
        }

        /// <summary>
        /// Without a Packetizer nothing is written, 0 is returned and the sequence does not
        /// advance.
        /// </summary>
        public override int WriteToBuffer(byte[] buffer, ushort MessageIndex)
        {
            int bytesPacketized = 0;
            if ( Packetizer != null)
            {
                bytesPacketized = Packetizer(ReadyData, buffer, MessageIndex);
                IncrementState();
            }
            return bytesPacketized;
        }
        void IncrementState()
        {
            ++SequenceId;
            _ReadyData = null;
        }

        protected override string VirtualToString()
        {
            return $"StreamID {StreamId:X4}, SequenceID {SequenceId:X4}";
        }
    }
}
