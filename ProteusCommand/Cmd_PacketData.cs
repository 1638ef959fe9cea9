/*
 * Wraps one chunk of another command's data for transfer in a PacketData packet. The constructor
 * copies the chunk and takes SendAsRawData from the parent. CommandPacket places the parent's
 * command number at byte 1, the chunk size at byte 2, a 32-bit packet number at byte 4, a CRC at
 * byte 8, the data from byte 12 and the last-packet marker at byte 63. Parsing reads the echoed
 * fields back. On the final response it also passes the overall checksum or an error on to the
 * parent when that parent is a flash-write or file-move mini-app command.
 */
using System;
using System.Collections.Generic;
using Edge.Common.Math;
using ProteusCommand.MiniAppCommands;

namespace ProteusCommand
{
    public class Cmd_PacketData : BaseCommand
    {
        #region Member Variables

        private const byte _loc_DataStart = 12;
        private const byte _loc_DataEnd = 59;
        /// <summary>
        /// 48 is the span from byte 12 to byte 59; with at most 48 data bytes, bytes 60 to 62 stay
        /// zero and byte 63 holds only the done marker.
        /// </summary>
        private const byte _maxPacketSize = 48;
        private const byte _loc_PacketNumberStart = 4;
        private const byte _loc_ActualCRCStart = 8;
        private const byte _loc_ActualOverallChecksum = 12;

        private BaseCommand _cmdParent = null;
        private byte _matchingCommand = 0x00;
        private byte _packetSize = 0x00;
        private UInt32 _packetNumber = 0x00;
        private UInt32 _crc = 0x00;
        /// <summary>
        /// Hides the base class's PacketData: this field holds only the chunk, and the base packet
        /// data stays null because the two-argument base constructor is used.
        /// </summary>
        private byte[] _packetData = null;
        private bool _lastPacket = false;

        private byte _resp_MatchingCommand = 0x00;
        private byte _resp_PacketSize = 0x00;
        private byte _resp_ErrorCode = 0x00;
        private bool _resp_Success = false;
        private UInt32 _resp_PacketNumber = 0x00;
        private UInt32 _resp_ActualCRC = 0x00;
        private UInt32? _resp_ActualOverallChecksum = null;

        #endregion

        #region Constructors

        public Cmd_PacketData( BaseCommand cmdParent, bool encrypted, byte matchingCommand, byte packetSize, UInt32 packetNumber, UInt32 crc, byte[] packetData, bool lastPacket )
            : base( encrypted, (byte)CommandNumbers.PacketData )
        {
            _cmdParent = cmdParent;
            // Copying this flag matters because, when SendAsRawData is true, ParseResponse returns
            // Success_LastPacket for every response without reading byte 63.
            this.SendAsRawData = _cmdParent.SendAsRawData;

            // Example: matchingCommand 0x12 with encrypted true gives 0x92, the same form
            // CommandNum_Full has on an encrypted command.
            _matchingCommand = (byte)( matchingCommand | ( encrypted ? 0x80 : 0x00 ) );
            _packetSize = packetSize;
            _packetNumber = packetNumber;
            _crc = crc;
            // The chunk is copied, so later changes to the caller's array do not alter packets
            // built from this object.
            _packetData = new byte[ packetData.Length ];
            packetData.CopyTo( _packetData, 0 );
            _lastPacket = lastPacket;
        }

        #endregion

        #region Public Properties

        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;

                cp[ 1 ] = _matchingCommand;
                cp[ 2 ] = _packetSize;
                ByteArray.FromUInt32( _packetNumber, ref cp, _loc_PacketNumberStart );
                ByteArray.FromUInt32( _crc, ref cp, _loc_ActualCRCStart );
                _packetData.CopyTo( cp, _loc_DataStart );

                if( _lastPacket ) cp[ LOC_RESPONSEDONE ] = RESPONSE_DONE;
                else cp[ LOC_RESPONSEDONE ] = RESPONSE_MOREPACKETSTOFOLLOW;

                return cp;
            }
        }

        /// <summary>
        /// With two header bytes, ResponseMatches checks the matching command in byte 1 as well as
        /// the command number in byte 0, so a reply for a different parent command is rejected.
        /// </summary>
        public override Int16 HeaderBytes
        {
            get
            {
                return 2;
            }
        }

        public static byte MAXPACKETSIZE
        {
            get
            {
                return _maxPacketSize;
            }
        }

        public BaseCommand CmdParent { get { return _cmdParent; } }
        public byte MatchingCommand { get { return _matchingCommand; } }
        public byte PacketSize { get { return _packetSize; } }
        public UInt32 PacketNumber { get { return _packetNumber; } }
        public UInt32 CRC { get { return _crc; } }
        public byte[] PacketData { get { return _packetData; } }
        public bool LastPacket { get { return _lastPacket; } }

        public byte Resp_MatchingCommand { get { return _resp_MatchingCommand; } }
        public byte Resp_PacketSize { get { return _resp_PacketSize; } }
        public byte Resp_ErrorCode { get { return _resp_ErrorCode; } }
        public bool Resp_Success { get { return _resp_Success; } }
        public UInt32 Resp_PacketNumber { get { return _resp_PacketNumber; } }
        public UInt32 Resp_ActualCRC { get { return _resp_ActualCRC; } }
        public UInt32? Resp_ActualOverallChecksum { get { return _resp_ActualOverallChecksum; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Parse the given response looking for errors from the command.
        /// </summary>
        /// <param name="response">Response byte array.</param>
        protected override bool LoadDataFromResponse( byte[] response )
        {
            _resp_MatchingCommand = response[ 1 ];
            _resp_PacketSize = response[ 2 ];
            _resp_ErrorCode = response[ 3 ];
            _resp_Success = ( response[ 3 ] == 0 ? true : false );
            _resp_PacketNumber = response.ToUInt32( _loc_PacketNumberStart );
            _resp_ActualCRC = response.ToUInt32( _loc_ActualCRCStart );

            if( response[ LOC_RESPONSEDONE ] == RESPONSE_DONE )
            {
                // The overall checksum sits at byte 12, the start of the data area, and is read
                // only from the final response, so Resp_ActualOverallChecksum stays null until
                // that response arrives.
                _resp_ActualOverallChecksum = response.ToUInt32( _loc_ActualOverallChecksum );
                if( _cmdParent is Cmd_MA_WriteFlash )
                {
                    // update the checksum value in the parent command
                    ( (Cmd_MA_WriteFlash)_cmdParent ).ActualOverallChecksum = _resp_ActualOverallChecksum.Value;
                }

                // A MoveFile parent is changed only when the error byte is non-zero, and its
                // ExtendedErrorCode receives that byte.
                if( _cmdParent is Cmd_MA_MoveFile && _resp_ErrorCode != 0 )
                {
                    // LOC_RESPONSEDONE=0x3F(63) is when Revolution sends RESP_StatusAndResults 
                    ( (Cmd_MA_MoveFile)_cmdParent ).ErrorCode = 63;
                    ( (Cmd_MA_MoveFile)_cmdParent ).ExtendedErrorCode = _resp_ErrorCode;
                }
            }

            return true;
        }
        #endregion
    }
}
