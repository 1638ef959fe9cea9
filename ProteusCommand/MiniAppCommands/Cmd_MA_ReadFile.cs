/*
 * Reads a file from the device in two stages. The request carries the filename at offset 4. Each
 * reply is either a status packet with this command's full number, which sets the error codes, or
 * a data packet whose bytes are appended to one list kept across calls. State therefore builds up
 * over successive LoadDataFromResponse calls on the same instance. FileData returns a copy of
 * everything gathered so far, or null if no data packet has arrived.
 */
using Edge.Common;
using Edge.Common.Math;
using System.Collections.Generic;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_ReadFile : BaseCommand
    {
        #region REQUEST Location vars (all start as _loc_)

        private const byte _loc_FilenameStart = 4;
        /// <summary>
        /// 4 + 48 - 1 = 51, a 48-byte filename field.
        /// </summary>
        private const byte _loc_FilenameEnd = _loc_FilenameStart + 48 - 1;

        #endregion

        #region RESPONSE Location vars (all start as _loc_)

        private const byte _loc_ErrorCode = 1;

        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = _loc_ExtendedErrorCodeStart + 4 - 1;

        #region POST-TIMEOUT Response Data Packets

        private const byte _loc_PacketSize = 2;

        private const byte _loc_PacketNumberStart = 4;
        private const byte _loc_PacketNumberEnd = _loc_PacketNumberStart + 4 - 1;

        private const byte _loc_CRCStart = 8;
        private const byte _loc_CRCEnd = _loc_CRCStart + 4 - 1;

        /// <summary>
        /// Data follows the 4-byte CRC: bytes 12 to 59, 48 bytes per packet.
        /// </summary>
        private const byte _loc_DataStart = _loc_CRCEnd + 1;
        private const byte _loc_DataEnd = _loc_DataStart + 48 - 1;

        #endregion POST-TIMEOUT Response Data Packets

        #endregion

        private string _filename;

        public override byte[] CommandPacket
        {
            get
            {
                byte[] packet = base.CommandPacket;

                ByteArray.FromString(_filename, ref packet, _loc_FilenameStart);

                return packet;
            }
        }

        /// <summary>
        /// Gets the filename to be used with the command.
        /// </summary>
        public string Filename { get { return _filename; } }

        #region Response Params

        /// <summary>
        /// Gets the error code recorded when sending the command.
        /// </summary>
        public byte ErrorCode { get { return _errorCode; } set { _errorCode = value; } }
        private byte _errorCode;

        /// <summary>
        /// Gets the extended error code recorded when sending the command.
        /// </summary>
        public uint ExtendedErrorCode { get { return _extendedErrorCode; } }
        private uint _extendedErrorCode;

        #region POST-TIMEOUT Response Data

        /// <summary>
        /// Gets the list of data contained int the file that was read.
        /// </summary>
        public byte[] FileData
        {
            get
            {
                if (_fileData == null)
                {
                    return null;
                }

                // ToArray gives a new array, so callers cannot change the gathered data.
                return _fileData.ToArray();
            }
        }
        private List<byte> _fileData;

        /// <summary>
        /// Gets the maximum length of data for each packet.
        /// </summary>
        public byte PacketDataLength
        {
            get { return _loc_DataEnd - _loc_DataStart + 1; }
        }

        #endregion POST-TIMEOUT Response Data

        #endregion Response Params

        public Cmd_MA_ReadFile(bool encrypted, string filename) : base(encrypted, Cmd.Read)
        {
            // 51 - 4 + 1 - 1 = 47, so the longest filename accepted is one character shorter than
            // its 48-byte field; a longer one throws before any state is set.
            if (filename.Length > _loc_FilenameEnd - _loc_FilenameStart + 1 - 1)
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Value, "Filename to read is too long.  Max length = " + (_loc_FilenameEnd - _loc_FilenameStart + 1 - 1));
            }

            _filename = filename;
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[BYTE_Cmd] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                return true;
            }
            else if (response[BYTE_Cmd] == ((byte)CommandNumbers.PacketData | (Encrypted ? Encrypted_bit : 0)))
            {
                // Initialize data if this is the first response
                if (_fileData == null)
                {
                    // This branch is taken only for a data packet whose command byte is
                    // PacketData, with the encrypted bit added exactly when this command is
                    // encrypted; a packet with the other setting falls through to false. The list
                    // is created on the first such packet and reused by later ones.
                    _fileData = new List<byte>();
                }

                // Byte 2 gives how many of the 48 data bytes are real; a packet carrying 20
                // appends only the first 20.
                byte dataLength = response[_loc_PacketSize];

                uint packetNum = ByteArray.ToUInt32(response, _loc_PacketNumberStart);
                uint crc32 = ByteArray.ToUInt32(response, _loc_CRCStart);

                byte isLastPacketByte = response[LOC_RESPONSEDONE];

                // Now get the actual data...
                if ((response[BYTE_Cmd] & Encrypted_bit) > 0)
                {
                    // The whole 48-byte field is decrypted as one block before the first
                    // dataLength bytes are taken.
                    byte[] dataBytesToDecrypt = ByteArray.ToByteArray(response, _loc_DataStart, _loc_DataEnd - _loc_DataStart + 1);
                    byte[] dataDecrypted = ByteArray.DecryptByteArray(dataBytesToDecrypt);
                    for (int b = 0; b < dataLength; b++)
                    {
                        // add byte data to the file
                        _fileData.Add(dataDecrypted[b]);
                    }
                }
                else
                {
                    // Without encryption, bytes are copied straight from offsets 12 through 12 +
                    // dataLength - 1.
                    for (int b = _loc_DataStart; b < _loc_DataStart + dataLength; b++)
                    {
                        // add byte data to the file
                        _fileData.Add(response[b]);
                    }
                }

                return true;
            }

            return false;
        }
    }
}
