/*
 * Requests the FPGA version with nothing beyond the command byte, then reads the error code at
 * byte 1, a 32-bit version at byte 4 and a 32-bit platform code at byte 8 of the response.
 */
using System;
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to get the FPGA version and platform type.
    /// </summary>
    public class Cmd_GetFPGAVersion : BaseCommand
    {
        private const byte _loc_ErrorCode = 1;
        private const byte _loc_Version = 4;
        private const byte _loc_PlatformType = 8;

        public override byte[] CommandPacket
        {
            get
            {
                return base.CommandPacket;
            }
        }

        public Cmd_GetFPGAVersion( bool encrypted )
            : base( encrypted, (byte)CommandNumbers.GetFPGAVersion )
        {
        }

        private byte _errorCode = 0x00;
        public byte ErrorCode { get { return _errorCode; } }

        private UInt32 _version = 0;
        public UInt32 Version { get { return _version; } }

        private PlatformTypes _platformType;
        public PlatformTypes PlatformType { get { return _platformType; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _errorCode = response[ _loc_ErrorCode ];
            _version = response.ToUInt32( _loc_Version );
            UInt32 platformType = response.ToUInt32( _loc_PlatformType );
            // Any code at or above the numeric value of PlatformTypes.NotSet is stored as NotSet,
            // so codes from NotSet upward never become out-of-range enum values.
            if( platformType < 0 || platformType >= ( (UInt32)( PlatformTypes.NotSet ) ) )
                _platformType = PlatformTypes.NotSet;
            else
                _platformType = (PlatformTypes)platformType;

            return true;
        }
    }
}
