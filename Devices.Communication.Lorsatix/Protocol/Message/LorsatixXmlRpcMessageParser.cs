/*
 * Turns PSlip-encoded bytes from the input stream into LorsatixXmlRpcMessage frames, carrying
 * unfinished frames between calls. Parse reads up to 16 KiB into a scratch buffer and unescapes it
 * in place. It then pushes back anything after the closing END and appends the result to any
 * earlier partial data. Finally it either returns a partial message or hands the whole frame to
 * the static Depacketizer. The escape state rides on the partial message, so a frame split inside
 * an escape pair resumes correctly. MessageCount and PartialCount are static and shared by every
 * parser instance.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Common;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Protocol.Message;
using Devices.Communication.Lorsatix.Protocol;
using Devices.Communication.Lorsatix.Internal;

namespace Devices.Communication.Lorsatix.Protocol.Message
{
    [Export(typeof(IMessageParser))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class LorsatixXmlRpcMessageParser : IMessageParser
    {
        public static int MessageCount = 0;
        public static int PartialCount = 0;

        public static Func<byte[], int, byte[]> Depacketizer;

        #region IMessageParser
        /// <summary>
        /// Minimum amount of bytes to successfully infer the message length
        /// </summary>
        public int MinimumBytesNeededToInfer { get { return 16; } }

        public long Mode { get { return Enums.LORSATIX_XmlRpc; } }

        public ProtocolMessage DropPackets(Stream device)
        {
            return null;
        }

        /// <summary>
        /// Read one message worth of binary into a LorsatixXmlRpcMessage Structure.
        /// </summary>
        public ProtocolMessage Parse(Stream inputStream, PartiallyReceivedMessage incomplete)
        {
            byte[] readIn = Scratch;
            // Reads at most the smaller of the stream length and the 16 KiB scratch buffer.
            int rawBytesRead = inputStream.Read(readIn, 0, (int)Math.Min(inputStream.Length, readIn.Length));

            bool esc = false;
            int bytesRead = rawBytesRead;
            int beginningOfLatestFrame = UnEscapeNewData(ref bytesRead, ref readIn, incomplete, out esc);
            // When an END was found, the stream is moved back so the bytes after it are read by
            // the next Parse, unless bookend equals bytesRead − 1. Example: 100 raw bytes with END
            // at index 40 seeks back 100 − 41 = 59 bytes.
            if (beginningOfLatestFrame > -1 && beginningOfLatestFrame != bytesRead - 1)
            {
                inputStream.Seek(-(rawBytesRead - (beginningOfLatestFrame + 1)), SeekOrigin.Current);
            }
            // Joining happens after unescaping, so earlier partial data, which is already decoded,
            // is never unescaped twice.
            if (incomplete != null)
            {
                TapeDataTogether(ref bytesRead, ref readIn, incomplete);
            }

            PartiallyReceivedMessage partialFrame = FormIncompleteMessage(bytesRead, readIn, beginningOfLatestFrame, esc, incomplete);
            if (partialFrame != null)
            {
                ++PartialCount;
                return partialFrame;
            }
            else
            {
                var message = DecodeAsMessage(bytesRead, readIn, incomplete);
                // A complete frame resets the run of partial results.
                PartialCount = 0;
                ++MessageCount;

                return message;
            }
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

        #region Helpers
        protected int UnEscapeNewData(ref int bytesRead,ref byte[] readIn, PartiallyReceivedMessage incomplete, out bool esc)
        {
            // Resumes a pending escape only when the partial message is a LorsatixXmlRpcMessage;
            // otherwise decoding starts fresh. Returns the raw index of the closing END, or -1.
            esc = (incomplete?.ReceivedMessage is LorsatixXmlRpcMessage ? ((LorsatixXmlRpcMessage)incomplete.ReceivedMessage).IsPausedOnEscapeSequence:false);
            int bookend;
            bytesRead = PSlip.Unescape(readIn, bytesRead, out bookend, ref esc);
            return bookend;
        }
        /// <summary>
        /// Prepends the partial message's decoded bytes and stores the combined array back into
        /// incomplete, so that message grows across calls. Example: 10 earlier bytes and 6 new ones
        /// give a 16-byte array and a bytesRead of 16.
        /// </summary>
        protected void TapeDataTogether(ref int bytesRead,ref byte[] readIn,  PartiallyReceivedMessage incomplete)
        {
            byte[] allBytes = new byte[incomplete.BytesReadFromStream + bytesRead];
            Buffer.BlockCopy(incomplete.RawContent, 0, allBytes, 0, incomplete.BytesReadFromStream);
            Buffer.BlockCopy(readIn, 0, allBytes, incomplete.BytesReadFromStream, bytesRead);
            readIn = allBytes;
            bytesRead = bytesRead + incomplete.BytesReadFromStream;

            incomplete.RawContent = readIn; incomplete.BytesReadFromStream = bytesRead;
        }

        /// <summary>
        /// Reused by every Parse on this instance. NonShared creation gives each importer its own
        /// parser and therefore its own buffer.
        /// </summary>
        private byte[] Scratch = new byte[16 * 0x400];

        protected PartiallyReceivedMessage FormIncompleteMessage(int bytesRead, byte[] readIn, int bookend, bool esc, PartiallyReceivedMessage incomplete)
        {
            PartiallyReceivedMessage partialFrame = null;
            // A frame stays partial while it is under 16 bytes or until its closing END arrives. A
            // new partial copies just the decoded bytes. An existing partial was already extended
            // by TapeDataTogether and is returned with its escape flag updated.
            if (bytesRead < MinimumBytesNeededToInfer || bookend == -1)
            {
                partialFrame = (incomplete == null ? new PartiallyReceivedMessage(new LorsatixXmlRpcMessage(readIn.Take(bytesRead).ToArray(), bytesRead) { IsPausedOnEscapeSequence = esc }) : incomplete);
                if (incomplete?.ReceivedMessage is LorsatixXmlRpcMessage) ((LorsatixXmlRpcMessage)incomplete.ReceivedMessage).IsPausedOnEscapeSequence = esc;
                partialFrame.IsPartial = true;
            }
            return partialFrame;
        }

        protected LorsatixXmlRpcMessage DecodeAsMessage(int bytesRead, byte[] readIn, PartiallyReceivedMessage incomplete)
        {
            // Depacketizer receives the decoded frame and its length. If Depacketizer is unset,
            // the message is built from null.
            return new LorsatixXmlRpcMessage(Depacketizer?.Invoke(readIn, bytesRead));
        }

        protected void DecompressMessagePayload(LorsatixXmlRpcMessage result)
        {
        }
        #endregion
    }
}
