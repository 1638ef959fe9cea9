/*
 * Sends a fixed 64-byte block of caller data under the raw-data command number and checks that the
 * unit echoes it back byte for byte. The constructor pads the block with 255 and takes
 * SendAsRawData from a parent command. LoadDataFromResponse then compares the reply with the
 * padded block and records the outcome in EchoMatch, which Resp_Success reports.
 */
using System;
using System.Collections.Generic;

using Edge.Common.Math;

namespace ProteusCommand
{
    public class Cmd_RawData : BaseCommand 
    {
        #region Constants

        private const byte _maxPacketSize = 64;
        //sent chunks of data no larger than 64 bytes

        #endregion
        
        #region Fields

        private BaseCommand _cmdParent = null;
        private byte[] _packetData = null;
        private bool _echoMatch = false;

        #endregion

        #region Properties

        public override byte[] CommandPacket
        {
            get { return _packetData; }
        }

        public override Int16 HeaderBytes
        {
            get { return 0; }
        }

        public static byte MAXPACKETSIZE
        {
            get { return _maxPacketSize; }
        }

        public bool EchoMatch
        {
            get { return _echoMatch; }
        }

        public bool Resp_Success
        {
            get { return (this.EchoMatch); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Inputs longer than 64 bytes throw InvalidValue. packetData and cmdParent must be
        /// non-null, since both are dereferenced. For a 10-byte input, bytes 0-9 hold the data and
        /// the 54 bytes from index 10 through 63 are set to 255.
        /// </summary>
        public Cmd_RawData(BaseCommand cmdParent, bool encrypted, byte[] packetData)
            : base(encrypted, (byte)CommandNum.Cmd_RawData)
        {
            if (packetData.Length > Cmd_RawData.MAXPACKETSIZE)
            {
                throw new ProteusCmdException(ProteusCmdError.InvalidValue, ProteusCmdErrorCategory.Application, "Packet Data length exceeds maximum size.");
            }

            _cmdParent = cmdParent;
            this.SendAsRawData = _cmdParent.SendAsRawData;

            _packetData = new byte[Cmd_RawData.MAXPACKETSIZE];
            packetData.CopyTo(_packetData, 0);
            if (packetData.Length < Cmd_RawData.MAXPACKETSIZE)
            {
                ByteArray.Fill(ref _packetData,
                                (uint)packetData.Length,
                                255,
                                (uint)(Cmd_RawData.MAXPACKETSIZE - packetData.Length)
                              );
            }
        }

        /// <summary>
        /// The response must hold at least 64 bytes, because every position is compared. One
        /// differing byte leaves EchoMatch false, and the method returns true in every case.
        /// </summary>
        protected override bool LoadDataFromResponse(byte[] response)
        {
            _echoMatch = true;
            for (int i = 0; i < Cmd_RawData.MAXPACKETSIZE; i++)
            {
                if (response[i] != _packetData[i])
                {
                    _echoMatch = false;
                }
            }

            return(true);
        }

        #endregion
    }
}
