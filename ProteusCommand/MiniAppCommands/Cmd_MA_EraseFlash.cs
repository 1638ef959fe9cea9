/*
 * Builds an erase request for one flash area and a sector, then decodes the unit's report of what
 * was erased. CommandPacket encodes the area as a single bit, in byte 8 for areas before SPIFlash
 * or in byte 9 for SPIFlash onward. It puts the sector in byte 10 and encrypts bytes 8-15 when
 * Encrypted. LoadDataFromResponse reverses this: it decrypts the same range in place, reads the
 * flash bits, turns the highest set bit back into a FlashArea, and reads start and end sectors
 * from bytes 10 and 11.
 */
using System;
using System.Collections.Generic;
using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_EraseFlash : BaseCommand
    {
        #region Constants

        const byte _loc_GeneralFlashSelectionStart = 8;
        const byte _loc_SpecificFlashSelectionStart = 9;
        const byte _loc_SectorStart = 10;

        const byte _loc_ErrorCode = 1;
        const byte _loc_ExtendedErrorCodeStart = 4;
        const byte _loc_ExtendedErrorCodeEnd = 7;

        const byte _loc_Resp_GeneralFlashSelectionStart = 8;
        const byte _loc_Resp_SpecificFlashSelectionStart = 9;
        const byte _loc_Resp_SectorStart = 10;
        const byte _loc_Resp_SectorEnd = 11;

        const byte _mainFlash_BitMask = 0x01;
        const byte _secondFlash_BitMask = 0x02;

        /// <summary>
        /// This sector value of 0xFF is what the constructors without a sector argument send.
        /// </summary>
        const byte ERASE_ALL_FLASH = 0xFF;

        #endregion

        #region Fields

        private FlashArea _flashAreaToErase = FlashArea.NotSet;
        private Byte _sector = 0xFF;

        private byte _errorCode = 0;
        private uint _extendedErrorCode = 0;

        private Boolean _respMainFlash = false;
        private Boolean _respSecondFlash = false;
        private FlashArea _flashAreaErased = FlashArea.NotSet;
        private byte _respSector = 0xFF;
        private byte _respEndSector = 0xFF;


        #endregion

        #region Properties

        public override byte[] CommandPacket
        {
            get
            {
                byte[] retVal = base.CommandPacket;

                //general flash = 8
                //specific flash = 9
                //sector = 10
                //erase count = 11 and 12
                if (_flashAreaToErase < FlashArea.SPIFlash)
                {
                    // An area before SPIFlash sets the bit at its own enum value in byte 8, so an
                    // area with value 1 would set 0x02.
                    retVal[_loc_GeneralFlashSelectionStart] = (byte)(1 << (byte)_flashAreaToErase);
                    retVal[_loc_SpecificFlashSelectionStart] = 0x00;
                }
                else
                {
                    retVal[_loc_GeneralFlashSelectionStart] = 0x00;
                    // Areas from SPIFlash on are counted from SPIFlash, so the area two after
                    // SPIFlash sets 0x04 in byte 9.
                    retVal[_loc_SpecificFlashSelectionStart] = (byte)(1 << ((byte)_flashAreaToErase - (byte)FlashArea.SPIFlash));
                }

                retVal[_loc_SectorStart] = _sector;

                if (this.Encrypted)
                {
                    // Bytes 8 through 15 are encrypted as one 8-byte block and written back at
                    // offset 8, so the base packet must be at least 16 bytes long.
                    ByteArray.EncryptByteArray(ByteArray.ToByteArray(retVal, _loc_GeneralFlashSelectionStart, 8)).CopyTo(retVal, _loc_GeneralFlashSelectionStart);
                }

                return(retVal);
            }
        }

        public FlashArea FlashAreaToErase
        {
            get { return (_flashAreaToErase); }
        }

        public byte Sector
        {
            get { return (_sector); }
        }

        public byte ErrorCode
        {
            get { return (_errorCode); }
        }

        public uint ExtendedErrorCode
        {
            get { return (_extendedErrorCode); }
        }

        public Boolean RespMainFlash
        {
            get { return _respMainFlash; }
        }

        public Boolean RespSecondFlash
        {
            get { return _respSecondFlash; }
        }

        public FlashArea FlashAreaErased
        {
            get { return _flashAreaErased; }
        }

        public byte RespSector
        {
            get { return _respSector; }
        }

        public byte RespEndSector
        {
            get { return _respEndSector; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// If both flags are true, MainFlash is chosen; if neither is, the area stays NotSet.
        /// </summary>
        public Cmd_MA_EraseFlash(bool encrypted, bool mainFlash, bool secondFlash, byte sector)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_EraseFlash)
        {
            if (mainFlash)
            {
                _flashAreaToErase = FlashArea.MainFlash;
            }
            else if(secondFlash)
            {
                _flashAreaToErase = FlashArea.SecondFlash;
            }

            _sector = sector;
        }

        /// <summary>
        /// The area is chosen as in the overload with a sector, and the sector is set to 0xFF.
        /// </summary>
        public Cmd_MA_EraseFlash(bool encrypted, bool mainFlash, bool secondFlash)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_EraseFlash)
        {
            if (mainFlash)
            {
                _flashAreaToErase = FlashArea.MainFlash;
            }
            else if (secondFlash)
            {
                _flashAreaToErase = FlashArea.SecondFlash;
            }

            _sector = ERASE_ALL_FLASH;
        }

        public Cmd_MA_EraseFlash(bool encrypted, FlashArea flashAreaToErase, byte sector)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_EraseFlash)
        {
            _flashAreaToErase = flashAreaToErase;

            _sector = sector;
        }

        public Cmd_MA_EraseFlash(bool encrypted, FlashArea flashAreaToErase)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_EraseFlash)
        {
            _flashAreaToErase = flashAreaToErase;

            _sector = ERASE_ALL_FLASH;
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[0] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                if (this.Encrypted)
                {
                    // Decryption writes the plain bytes back into the caller's response array at
                    // bytes 8-15. The error codes are read first, from bytes 1 and 4-7, which lie
                    // outside that range.
                    ByteArray.DecryptByteArray(ByteArray.ToByteArray(response, _loc_GeneralFlashSelectionStart, 8)).CopyTo(response, _loc_GeneralFlashSelectionStart);
                }

                //general flash = 8
                //specific flash = 9
                //sector = 10
                //erase count = 11 and 12

                //general flash
                _respMainFlash = ((response[_loc_Resp_GeneralFlashSelectionStart] & _mainFlash_BitMask) > 0) ? (true) : (false);
                _respSecondFlash = ((response[_loc_Resp_GeneralFlashSelectionStart] & _secondFlash_BitMask) > 0) ? (true) : (false);
                //specific flash
                byte tofind = 0x00;
                // A non-zero byte 9 takes priority over byte 8 when choosing the erased area.
                if (response[_loc_Resp_SpecificFlashSelectionStart] > 0)
                {
                    tofind = response[_loc_Resp_SpecificFlashSelectionStart];
                    _flashAreaErased = FlashArea.SPIFlash;
                }
                else
                {
                    tofind = response[_loc_Resp_GeneralFlashSelectionStart];
                    _flashAreaErased = FlashArea.MainFlash;
                }
                // Each right shift moves one area further from the start, so the result is the
                // position of the highest set bit. For example, byte 9 of 0x04 gives SPIFlash plus
                // 2 and byte 8 of 0x03 gives MainFlash plus 1, while 0x00 or 0x01 leaves the start
                // area.
                while (tofind > 0x01)
                {
                    tofind >>= 1;

                    _flashAreaErased++;
                }
                //sector
                _respSector = response[_loc_Resp_SectorStart];
                _respEndSector = response[_loc_Resp_SectorEnd];

                return (true);
            }

            return (false);
        }

        #endregion

    }
}
