using System;
using System.Collections.Generic;
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to initiate storing application data to flash memory.
    /// </summary>
    public class Cmd_WriteAppFlash : BaseCommand
    {
        private const byte _loc_FlashArea = 4;
        private const byte _loc_Length = 8;
        private const byte _loc_EncryptStart = 4;
        private const byte _size_Encrypt = 8;
        private const byte _loc_ErrorCode = 1;
        private const byte _loc_ExtendedErrorCode = 4;

        private UInt32 _length = 0;
        private AppFlashAreas _flashArea;

        /// <summary>
        /// Returns the packet data to be encrypted. The firmware encrypts this chunk of 8 bytes starting at position 4.
        /// </summary>
        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;
                cp[ _loc_FlashArea ] = (byte)_flashArea;
                ByteArray.FromUInt32( _length, ref cp, _loc_Length );
                if( this.Encrypted )
                {
                    byte[] result = cp.ToByteArray( _loc_EncryptStart, _size_Encrypt ).EncryptByteArray();
                    result.CopyTo( cp, _loc_EncryptStart );
                }
                return cp;
            }
        }

        public AppFlashAreas FlashArea { get { return _flashArea; } }
        public UInt32 Length { get { return _length; } }

        /// <summary>
        /// Start an application write/application update procedure.
        /// </summary>
        /// <param name="flashArea">Flash area to modify.  No redundancy configurations.</param>
        /// <param name="length">Number of bytes to program.</param>
        /// <param name="flashData">Data to be programmed.  Will be shortened if necessary to the length specified.</param>
        /// <param name="prependHeader">Add a header portion to the flashData if true, otherwise no changes to flashData portion.</param>
        public Cmd_WriteAppFlash( bool encrypted, AppFlashAreas flashArea, UInt32 length, byte[] flashData, bool prependHeader )
            : base( encrypted, (byte)CommandNumbers.WriteMainAppFlash, flashData, true )
        {
            const int UpdateAppHdr_Magic = 0x00;
            const int UpdateAppHdr_Checksum = 0x04;
            const int UpdateAppHdr_Length = 0x08;
            const int UpdateAppHdr_ProductMagic = 0x0C;
            const UInt32 UpdateAppHdr_Magic_Value = 0x01006EED;
            const UInt32 UpdateAppHdr_ProductMagic_Value = 0x03E8AD8E;

            if( flashArea == AppFlashAreas.Firmware_MSP430 )
            {
                throw new ProteusCmdException( ProteusCmdError.InvalidValue, ProteusCmdErrorCategory.Command, "Flash Area '" + flashArea.ToString() + "' is not valid for erasing." );
            }
            else
            {
                _flashArea = flashArea;
            }

            // Setup the num bytes to program
            if( length > flashData.Length )
            {
                throw new ProteusCmdException( ProteusCmdError.InvalidValue, ProteusCmdErrorCategory.Command, "The length given (" + length.ToString() + ") for the data is greater than the data length (" + flashData.Length.ToString() + ")." );
            }
            else
            {
                _length = length;
                if( length < flashData.Length )
                {
                    Array.Resize( ref flashData, (int)length );
                    this.PacketData = (byte[])flashData.Clone();
                }
            }

            // Add a header to the updated flash if needed.
            // Check for the device required magic value and the end product app magic value.  If Magic NOT provided, the header is added with a CRC of the data. 
            if( prependHeader )
            {
                if( ( flashData.ToUInt32( UpdateAppHdr_Magic ) != UpdateAppHdr_Magic_Value ) || ( flashData.ToUInt32( UpdateAppHdr_ProductMagic ) != UpdateAppHdr_ProductMagic_Value ) )
                {
                    //Calculate the CRC 
                    UInt32 fullCrc = flashData.Checksum32( 0x00 );
                    byte[] temp = new byte[ flashData.Length + 16 ];
                    ByteArray.FromUInt32( UpdateAppHdr_Magic_Value, ref temp, UpdateAppHdr_Magic );
                    ByteArray.FromUInt32( fullCrc, ref temp, UpdateAppHdr_Checksum );
                    ByteArray.FromUInt32( length, ref temp, UpdateAppHdr_Length );
                    ByteArray.FromUInt32( UpdateAppHdr_ProductMagic_Value, ref temp, UpdateAppHdr_ProductMagic );
                    flashData.CopyTo( temp, 16 );
                    this.PacketData = (byte[])temp.Clone();
                    _length += 16;
                }
            }
        }

        private byte _errorCode = 0x00;
        public byte ErrorCode { get { return _errorCode; } }

        private UInt32 _extendedErrorCode = 0x00;
        public UInt32 ExtendedErrorCode { get { return _extendedErrorCode; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _errorCode = response[ _loc_ErrorCode ];
            _extendedErrorCode = response.ToUInt32( _loc_ExtendedErrorCode );
            return true;
        }
    }
}
