/*
 * Asks the unit for its current working directory and rebuilds the path from one or more reply
 * packets. A full-command reply sets the error codes. For each directory-name packet, the payload
 * is rounded to 8-byte blocks, decrypted when byte 0 has its top bit set, and appended to a buffer
 * that persists between calls. Once a zero byte arrives, the characters before it are appended to
 * CurrentDir.
 */
using System;
using System.Collections.Generic;
using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_GetCWD : BaseCommand
    {
        #region Constants

        private const byte _loc_ErrorCode = 1;
        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = 7;

        private const byte _loc_PacketSize = 2;
        private const byte _loc_PacketNumberStart = 4;
        private const byte _loc_PacketNumberEnd = 7;
        private const byte _loc_CRCStart = 8;
        private const byte _loc_CRCEnd = 11;
        private const byte _loc_DataStart = 12;
        private const byte _loc_DataEnd = 59;


        #endregion

        #region Fields

        /// <summary>
        /// Starts empty and is appended to, rather than replaced, when a terminated path arrives.
        /// </summary>
        private string _currentDir = string.Empty;

        private byte _errorCode = 0;
        private uint _extendedErrorCode = 0;
        private List<byte> _data = null;

        #endregion


        #region Properties

        public override byte[] CommandPacket
        {
            get
            {
                return (base.CommandPacket);
            }
        }

        public byte ErrorCode
        {
            get{ return (_errorCode);}
        }

        public UInt32 ExtendedErrorCode
        {
            get{ return (_extendedErrorCode);}
        }

        public string CurrentDir
        {
            get { return (_currentDir); }
        }

        #endregion

        #region Methods

        public Cmd_MA_GetCWD(bool encrypted)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_GetCWD)
        {
        }

        /// <summary>
        /// Replies with any other first byte return false. The expected packet number has its top
        /// bit flipped when Encrypted.
        /// </summary>
        protected override bool LoadDataFromResponse(byte[] response)
        {
            //response is first a full command
            if (response[0] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                return (true);
            }
            else if (response[0] == ((byte)CommandNum.MiniApp_Resp_GetCWD ^ (Encrypted ? 0x80 : 0x00)))
            {
                //response records all come in as 64 byte long packets
                if (_data == null)
                {
                    _data = new List<byte>();
                }

                byte _packetSize = response[_loc_PacketSize];
                UInt32 _packetNumber = ByteArray.ToUInt32(response, _loc_PacketNumberStart);
                UInt32 _crc = ByteArray.ToUInt32(response, _loc_CRCStart);

                //use packet size to reduce the number of samples to be decrypted, if we need to
                if (this.Encrypted)
                {
                    // Padding rounds the size up to a multiple of 8, so 5 becomes 8 and 8 stays 8.
                    byte pad = 0x00;
                    if ((_packetSize % 8) != 0)
                    {
                        pad = (byte)(8 * ((_packetSize + 7) / 8));
                    }

                    if (pad != 0)
                    {
                        _packetSize += (byte)(pad - _packetSize);
                    }
                }

                // The response must extend to byte 12 plus the rounded size.
                byte[] subData = new byte[_packetSize];
                for (int i = _loc_DataStart; i < _loc_DataStart + _packetSize; i++)
                {
                    subData[i - _loc_DataStart] = response[i];
                }

                //decrypt if needed
                if ((response[0] & 0x80) > 0)
                {
                    subData = ByteArray.DecryptByteArray(subData);
                }

                Int32 stringTerminator = 0;

                //moved array to List to avoid copying the array stuff back and forth to create new arrays each time
                foreach (byte b in subData)
                {
                    _data.Add(b);

                    // stringTerminator ends as the index of the zero, which equals the path
                    // length. For A:\ followed by a zero, Count is 4 and the terminator is 3, so
                    // characters 0-2 are used.
                    if (b == 0x00)
                    {
                        stringTerminator = _data.Count;

                        if (b == 0x00)
                        {
                            stringTerminator--;
                        }
                        break;
                    }
                }

                // A zero at the very start gives a terminator of 0, which is treated like no
                // terminator, so an empty path adds nothing. Without a zero, the buffered bytes
                // wait for the next packet.
                if (stringTerminator != 0)
                {
                    for (int i = 0; i < stringTerminator; i++)
                    {
                        // Each byte becomes one char, with no decoding.
                        _currentDir += ((char)(_data[i])).ToString();
                    }
                }

                return (true);
            }

            return (false);
        }

        #endregion
    }
}
