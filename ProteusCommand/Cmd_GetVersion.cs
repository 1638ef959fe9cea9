/*
 * Queries one or more version items of the device. The six constructor flags are packed into a
 * selection byte at offset 1 of the command packet. Each parsed response carries in its byte 1 the
 * single bit of the item it reports, with the value as text from byte 4. LoadDataFromResponse
 * stores that text in the matching field and leaves the others untouched, so results build up
 * across several responses parsed by the same object. Items never reported keep their default
 * values.
 */
using System;
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to get the requested versions of the connected device system.
    /// </summary>
    public class Cmd_GetVersion : BaseCommand
    {
        #region Member Variables

        /// <summary>
        /// Each item owns one bit of the selection byte, from 0x01 for Firmware_MSP430 up to 0x20
        /// for the platform type; the same constants serve as the case labels when parsing.
        /// </summary>
        private const byte _platformType_BitMask = 0x20;
        private const byte _appFPGA_BitMask = 0x10;
        private const byte _calibration_BitMask = 0x08;
        private const byte _firmware_NIOS_BitMask = 0x04;
        private const byte _fpga_NIOS_BitMask = 0x02;
        private const byte _firmware_MSP430_BitMask = 0x01;
        private const byte _loc_VersionStart = 4;
        private const byte _loc_VersionEnd = 59;

        private bool _platformType = false;
        private bool _appFPGA = false;
        private bool _calibration = false;
        private bool _firmware_NIOS = false;
        private bool _fpga_NIOS = false;
        private bool _firmware_MSP430 = false;

        #endregion

        #region Constructors

        public Cmd_GetVersion( bool encrypted, bool platformType, bool appFPGA, bool calibration, bool firmware_NIOS, bool fpga_NIOS, bool firmware_MSP430 )
            : base( encrypted, (byte)CommandNumbers.GetVersion )
        {
            _platformType = platformType;
            _appFPGA = appFPGA;
            _calibration = calibration;
            _firmware_NIOS = firmware_NIOS;
            _fpga_NIOS = fpga_NIOS;
            _firmware_MSP430 = firmware_MSP430;
        }
        #endregion

        #region Public Methods

        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;
                // Example: appFPGA and calibration true, the rest false, gives 0x10 | 0x08 = 0x18;
                // all six true gives 0x3F.
                cp[ 1 ] = (byte)( ( _platformType ? _platformType_BitMask : 0x00 ) | ( _appFPGA ? _appFPGA_BitMask : 0x00 ) | ( _calibration ? _calibration_BitMask : 0x00 ) | ( _firmware_NIOS ? _firmware_NIOS_BitMask : 0x00 ) | ( _fpga_NIOS ? _fpga_NIOS_BitMask : 0x00 ) | ( _firmware_MSP430 ? _firmware_MSP430_BitMask : 0x00 ) );
                return cp;
            }
        }

        private PlatformTypes _version_PlatformType;
        private string _version_AppFPGA;
        private string _version_Calibration;
        private string _version_Firmware_NIOS;
        private string _version_FPGA_NIOS;
        private string _version_Firmware_MSP430;

        public PlatformTypes PlatformType { get { return _version_PlatformType; } }
        public string Version_AppFPGA { get { return _version_AppFPGA; } }
        public string Version_Calibration { get { return _version_Calibration; } }
        public string Version_Firmware_NIOS { get { return _version_Firmware_NIOS; } }
        public string Version_FPGA_NIOS { get { return _version_FPGA_NIOS; } }
        public string Version_Firmware_MSP430 { get { return _version_Firmware_MSP430; } }

        /// <summary>
        /// ParseResponse calls this only after ResponseMatches has accepted byte 0 of the response,
        /// so byte 1 here is the item indicator.
        /// </summary>
        protected override bool LoadDataFromResponse( byte[] response )
        {
            // Only an exact single-bit value matches a case, so a response whose byte 1 holds a
            // combined value such as 0x18 falls through to the default branch.
            switch( response[ 1 ] )
            {
                case _platformType_BitMask: //Platform Type
                    string versionString = response.ToString( _loc_VersionStart, _loc_VersionEnd );
                    UInt32 platformType;
                    // The platform type arrives as numeric text; text that fails to parse maps to
                    // NotSet, as do values at or above NotSet.
                    if( UInt32.TryParse( versionString, out platformType ) )
                    {
                        if( platformType < 0 || platformType >= ( (UInt32)( PlatformTypes.NotSet ) ) )
                            _version_PlatformType = PlatformTypes.NotSet;
                        else
                            _version_PlatformType = (PlatformTypes)( platformType );
                    }
                    else
                    {
                        _version_PlatformType = PlatformTypes.NotSet;
                    }
                    break;
                case _appFPGA_BitMask: //AppFPGA
                    _version_AppFPGA = response.ToString( _loc_VersionStart, _loc_VersionEnd );
                    break;
                case _calibration_BitMask: //Calibration
                    _version_Calibration = response.ToString( _loc_VersionStart, _loc_VersionEnd );
                    break;
                case _firmware_NIOS_BitMask: //Firmware_NIOS
                    _version_Firmware_NIOS = response.ToString( _loc_VersionStart, _loc_VersionEnd );
                    break;
                case _fpga_NIOS_BitMask: //FPGA_NIOS
                    _version_FPGA_NIOS = response.ToString( _loc_VersionStart, _loc_VersionEnd );
                    break;
                case _firmware_MSP430_BitMask: //Firmware_MSP430
                    _version_Firmware_MSP430 = response.ToString( _loc_VersionStart, _loc_VersionEnd );
                    break;
                default:
                    // The exception leaves ParseResponse before it inspects byte 63, so
                    // LastResponseParseResult keeps its previous value.
                    throw new System.Exception( "Version Type (Response Byte 1) not supported: " + string.Format( "0x{0:X2} ", response[ 1 ] ) );
            }
            return true;
        }
        #endregion
    }
}
