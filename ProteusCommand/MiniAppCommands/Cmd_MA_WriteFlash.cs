/*
 * Builds the MA_WriteFlash request and reads its reply. The data constructor rejects an unset area
 * or a length larger than the data, can put a 16-byte header with checksum and length in front of
 * the data, and then checksums the payload it will send. Each read of CommandPacket writes the
 * area bit, address, length and overall checksum into the base packet and encrypts that region if
 * requested. LoadDataFromResponse takes the error byte and extended error word from the reply.
 */
using System;
using System.Collections.Generic;

using Edge.Common;
using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_WriteFlash : BaseCommand
    {
        public override byte[] CommandPacket
        {
            get
            {
                // The fields are written into whatever array the base returns, and the same layout
                // is rebuilt on every read.
                byte[]      _packetData = base.CommandPacket;
                // Both selection bytes are cleared first so that exactly one area bit ends up set.
                _packetData[_loc_GeneralFlashSelectionStart + 0] = 0;
                _packetData[_loc_GeneralFlashSelectionStart + 1] = 0;

                // Areas 0–7 set a bit in byte 0x04 and higher areas set one in byte 0x05.
                // MainFlash (0) gives 0x01 in byte 0x04, while NIOS_App (0x0A) gives 1 << 2 = 0x04
                // in byte 0x05.
                if ((byte)_flashAreaToWrite < 8)
                {
                    _packetData[_loc_GeneralFlashSelectionStart + 0] = (byte)(1 << (byte)_flashAreaToWrite);
                }
                else
                {
                    // Subtraction binds tighter than the shift, so this evaluates 1 << (area - 8).
                    _packetData[_loc_GeneralFlashSelectionStart + 1] = (byte)(1 << (byte)_flashAreaToWrite - 8);
                }

                // Address, length and checksum each take four bytes, at 0x08, 0x0C and 0x10.
                ByteArray.FromUInt32(_address,           ref _packetData, _loc_AddressStart);
                ByteArray.FromUInt32(_length,            ref _packetData, _loc_LengthStart);
                ByteArray.FromUInt32(_overallChecksum,   ref _packetData, _loc_OverallChecksumStart);

                // Encryption must come after the field writes above, or those writes would put
                // plaintext back. The slice starting at 0x04 is encrypted and copied back at the
                // same offset, while bytes 0x00–0x03 stay as the base built them.
                if (Encrypted) ByteArray.EncryptByteArray( ByteArray.ToByteArray(_packetData, 0x04, 0x10)).CopyTo(_packetData, 0x04);

                return _packetData;
            }
        }

        /// <summary>
        /// Area to Write.
        /// </summary>
        public FlashArea FlashAreaToWrite
        {
            get { return _flashAreaToWrite; }
        }

        /// <summary>
        /// Address of Flash to be written.
        /// </summary>
        public UInt32 Address
        {
            get { return _address; }
        }

        /// <summary>
        /// Length of Flash to be written.
        /// </summary>
        public UInt32 Length
        {
            get { return _length; }
        }

        /// <summary>
        /// Checksum of data to be written to Flash.
        /// </summary>
        public UInt32 OverallChecksum
        {
            get { return _overallChecksum; }
        }

        /// <summary>
        /// Error code of command.
        /// </summary>
        public byte ErrorCode
        {
            get { return _errorCode; }
        }

        /// <summary>
        /// Extended error code of command.
        /// </summary>
        public UInt32 ExtendedErrorCode
        {
            get { return _extendedErrorCode; }
        }

        public UInt32 ActualOverallChecksum { get => _actualOverallChecksum; set => _actualOverallChecksum = value; }

        public override bool SupportsTimeoutRecoveryCommand => true;

        #region Constants
        /// <summary>
        /// These are request offsets. Byte 0x05 is the second selection byte, reached in the getter
        /// as the general start plus one.
        /// </summary>
        private const byte  _loc_GeneralFlashSelectionStart = 0x04;
        private const byte  _loc_SpecificFlashSelectionStart = 0x05;
        private const byte  _loc_AddressStart = 0x08;
        private const byte _loc_LengthStart = 0x0C;
        private const byte _loc_OverallChecksumStart = 0x10;

        /// <summary>
        /// These are response offsets: one error byte at 0x01 and a four-byte extended code
        /// spanning 0x04–0x07.
        /// </summary>
        private const byte  _loc_ErrorCode = 0x01;
        private const byte  _loc_ExtendedErrorCodeStart = 0x04;
        private const byte  _loc_ExtendedErrorCodeEnd = 0x07;
        #endregion


        #region Variables
        /// <summary>
        /// The parameterless constructor leaves this as NotSet.
        /// </summary>
        private FlashArea   _flashAreaToWrite = FlashArea.NotSet;

        private UInt32      _address;
        private UInt32      _length;
        private UInt32      _overallChecksum;

        private byte        _errorCode;
        private UInt32      _extendedErrorCode;
        private UInt32      _actualOverallChecksum;
        #endregion

        #region Functions
        /// <summary>
        /// Constructor.
        /// </summary>
        public Cmd_MA_WriteFlash()
            : base(false, CommandNumbers.MA_WriteFlash)
        {
            // The address, length and checksum stay zero, so a packet built from this instance
            // carries zeros in those fields.
            return;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="flashAreaToWrite">Area of flash to write.</param>
        public Cmd_MA_WriteFlash(bool encrypted, FlashArea flashAreaToWrite, UInt32 address, UInt32 length, byte[] flashData, bool prependHeader)
            :base(encrypted, CommandNumbers.MA_WriteFlash, flashData)
        {
            // The area is reset before validation, so a rejected call never leaves a half-set area
            // behind.
            _flashAreaToWrite = FlashArea.NotSet;
            if (flashAreaToWrite == FlashArea.NotSet)
            {
                throw new ProteusCmdException(ProteusCmdError.InvalidValue,
                                              ProteusCmdErrorCategory.Command,
                                              "No valid flash area was selected.");
            }

            // A length shorter than the data is accepted. The overall checksum is still taken over
            // the whole payload, not just the first length bytes.
            if (length > flashData.Length)
            {
                throw new ProteusCmdException(ProteusCmdError.InvalidValue,
                                              ProteusCmdErrorCategory.Command,
                                              "The length given (" + length.ToString() + ") for the data is greater than the data length (" + flashData.Length.ToString() + ").");
            }

            _flashAreaToWrite   = flashAreaToWrite;
            _address            = address;
            _length             = length;

            if (prependHeader)
            {
                // Only a match on both marker words, at offsets 0 and 12, counts as an existing
                // header.
                if ((ByteArray.ToUInt32(flashData, 0) == (UInt32)MainAppHeader.Header0) &&
                    (ByteArray.ToUInt32(flashData, 12) == (UInt32)MainAppHeader.Header3))
                {
                    // Exception as there was a header inserted already.
                    throw new ProteusCmdException(ProteusCmdError.HeaderExists,
                                                  ProteusCmdErrorCategory.Command,
                                                  "Flash Header appears to already exist.  Cannot add it again.");
                }
                // The header's checksum covers all of flashData and is stored at offset 0x04.
                // Offset 0x08 gets the caller's length, which is taken before the 16 is added
                // below.
                UInt32      m_CRC = ByteArray.Checksum32(flashData);

                // For example, 100 data bytes give a 116-byte buffer, with the header in 0x00–0x0F
                // and the data from 0x10.
                byte[]      _tempData = new byte[flashData.Length + 0x10];
                ByteArray.FromUInt32((UInt32)ProteusCommand.MainAppHeader.Header0, ref _tempData, 0x00);
                ByteArray.FromUInt32(m_CRC,                   ref _tempData, 0x04);
                ByteArray.FromUInt32(length,                  ref _tempData, 0x08);
                ByteArray.FromUInt32((UInt32)ProteusCommand.MainAppHeader.Header3, ref _tempData, 0x0C);
                flashData.CopyTo(_tempData, 0x10);

                // The headed buffer replaces the payload held by the base.
                PacketData  = (byte[])_tempData.Clone();

                // Adding 16 makes the length include the header, so a length of 100 becomes 116.
                _length += 16;
            }

            // This runs after any header is added, so with prependHeader the checksum covers the
            // header bytes as well as the data.
            _overallChecksum    = ByteArray.Checksum32(PacketData);

            return;
        }

        /// <summary>
        /// This returns true for any reply, including one that reports an error, so callers must
        /// check ErrorCode and ExtendedErrorCode themselves.
        /// </summary>
        protected override bool LoadDataFromResponse(byte[] response)
        {
            _errorCode              = response[_loc_ErrorCode];
            _extendedErrorCode      = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

            return true;
        }
        #endregion
    }
}
