/*
 * Reads a region of device flash. The request encodes the flash area as a single bit in one of two
 * selection bytes, followed by the start address and byte count, and encrypts those 16 bytes when
 * the command is encrypted. Replies are handled as in a file read: a status packet sets the error
 * codes, and data packets append up to 48 bytes each to a list kept across LoadDataFromResponse
 * calls, which FlashData returns as a copy.
 */
using Edge.Common;
using Edge.Common.Math;
using System;
using System.Collections.Generic;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_ReadFlash : BaseCommand
    {
        #region REQUEST Location vars (all start as _loc_)

        private const byte _loc_GeneralFlashSelectionStart = 4;

        private const byte _loc_SpecificFlashSelectionStart = 5;

        private const byte _loc_AddressStart = 8;

        private const byte _loc_LengthStart = 12;

        private const byte _mainFlash_BitMask = 0x01;
        private const byte _secondFlash_BitMask = 0x02;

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

        private const byte _loc_DataStart = _loc_CRCEnd + 1;
        private const byte _loc_DataEnd = _loc_DataStart + 48 - 1;

        #endregion POST-TIMEOUT Response Data Packets

        #endregion

        /// <summary>
        /// NotSet is only the initial value; the constructor rejects it, so every built packet
        /// names a real area.
        /// </summary>
        private FlashArea _flashAreaToRead = FlashArea.NotSet;
        private uint _address;
        private uint _length;

        public override byte[] CommandPacket
        {
            get
            {
                byte[] packet = base.CommandPacket;

                // Areas 0 to 7 go in the general selection byte and areas from 8 up go in the
                // specific byte, with the other byte cleared so only one bit is set across both.
                if ((byte)_flashAreaToRead < 8)
                {
                    // For example, an area value of 3 gives 1 << 3 = 0x08 in byte 4.
                    packet[_loc_GeneralFlashSelectionStart] = (byte)(1 << (byte)_flashAreaToRead);
                    packet[_loc_SpecificFlashSelectionStart] = 0;
                }
                else
                {
                    packet[_loc_GeneralFlashSelectionStart] = 0;
                    // Subtraction binds tighter than the shift, so this is 1 << (area - 8); an
                    // area value of 10 gives 0x04 in byte 5.
                    packet[_loc_SpecificFlashSelectionStart] = (byte)(1 << (byte)_flashAreaToRead - 8);
                }

                ByteArray.FromUInt32(_address, ref packet, _loc_AddressStart);
                ByteArray.FromUInt32(_length, ref packet, _loc_LengthStart);

                if (Encrypted)
                {
                    // The 16 encrypted bytes run from offset 4 to 19, covering both selection
                    // bytes, the address at 8 and the length at 12, so encryption must come after
                    // all of them are written.
                    byte[] cmdInfoBytesToEncrypt = ByteArray.ToByteArray(packet, _loc_GeneralFlashSelectionStart, 16);
                    byte[] cmdInfoEncrypted = ByteArray.EncryptByteArray(cmdInfoBytesToEncrypt);
                    cmdInfoEncrypted.CopyTo(packet, _loc_GeneralFlashSelectionStart);
                }

                return packet;
            }
        }

        /// <summary>
        /// Gets the flash area selected for reading during the command.
        /// </summary>
        public FlashArea FlashAreaToRead { get { return _flashAreaToRead; } }

        /// <summary>
        /// Gets the address used to begin the read flash process.
        /// </summary>
        public uint Address { get { return _address; } }

        /// <summary>
        /// Gets the amount of flash data to read (in bytes).
        /// </summary>
        public uint Length { get { return _length; } }

        #region Response Params

        /// <summary>
        /// Gets the error code recorded when sending the command.
        /// </summary>
        public byte ErrorCode { get { return _errorCode; } }
        private byte _errorCode;

        /// <summary>
        /// Gets the extended error code recorded when sending the command.
        /// </summary>
        public uint ExtendedErrorCode { get { return _extendedErrorCode; } }
        private uint _extendedErrorCode;

        #region POST-TIMEOUT Response Data

        /// <summary>
        /// Gets the list of data read from the flash area indicated in the command.
        /// </summary>
        public byte[] FlashData
        {
            get
            {
                if (_flashData == null)
                {
                    return null;
                }

                return _flashData.ToArray();
            }
        }
        private List<byte> _flashData;

        /// <summary>
        /// Gets the maximum length of data for each packet.
        /// </summary>
        public byte PacketDataLength
        {
            // 48, the size of the data field from offset 12 to 59.
            get { return _loc_DataEnd - _loc_DataStart + 1; }
        }

        #endregion POST-TIMEOUT Response Data

        #endregion Response Params

        public Cmd_MA_ReadFlash(bool encrypted, FlashArea flashAreaToRead, uint address, uint length) : base(encrypted, Cmd.ReadMicroFlash)
        {
            // Only the area is validated; the address and length are stored as given.
            if (flashAreaToRead == FlashArea.NotSet)
            {
                throw new ProteusCmdException(ProteusCmdError.InvalidValue, ProteusCmdErrorCategory.Value, "No valid flash area was selected.");
            }
            _flashAreaToRead = flashAreaToRead;

            _address = address;
            _length = length;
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
                if (_flashData == null)
                {
                    // Created on the first data packet only, so FlashData stays null until data
                    // arrives and later packets add to the same list.
                    _flashData = new List<byte>();
                }

                // Byte 2 counts the valid bytes in this packet's 48-byte data field, at offsets 12
                // to 59.
                byte dataLength = response[_loc_PacketSize];

                uint packetNum = ByteArray.ToUInt32(response, _loc_PacketNumberStart);
                uint crc32 = ByteArray.ToUInt32(response, _loc_CRCStart);
                byte isLastPacketByte = response[LOC_RESPONSEDONE];

                // Now get the actual data...
                if ((response[BYTE_Cmd] & Encrypted_bit) > 0)
                {
                    // The full 48-byte field is decrypted together, then only the first dataLength
                    // bytes are kept; with 16 valid bytes, decrypted indices 0 to 15 are kept.
                    byte[] dataBytesToDecrypt = ByteArray.ToByteArray(response, _loc_DataStart, _loc_DataEnd - _loc_DataStart + 1);
                    byte[] dataDecrypted = ByteArray.DecryptByteArray(dataBytesToDecrypt);
                    for (int b = 0; b < dataLength; b++)
                    {
                        // add byte data to the file
                        _flashData.Add(dataDecrypted[b]);
                    }
                }
                else
                {
                    // Plain data is taken directly from the response, starting at offset 12.
                    for (int b = _loc_DataStart; b < _loc_DataStart + dataLength; b++)
                    {
                        // add byte data to the file
                        _flashData.Add(response[b]);
                    }
                }

                return true;
            }

            // Any other command byte, including a data packet whose encrypted bit disagrees with
            // this command, is refused without changing state.
            return false;
        }
    }
}
