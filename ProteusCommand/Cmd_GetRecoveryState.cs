using System;
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to get information for recovery following a failed flash write.
    /// </summary>
    public class Cmd_GetRecoveryState : BaseCommand
    {
        private const byte _loc_ErrorCode = 1;
        private const byte _loc_ExtendedErrorCode = 4;
        private const byte _loc_RecoveryAreas = 8;
        private const byte _mask_RequestPowerCycle = 0x80;
        private const byte _mask_RecoverNIOSApp = 0x02;
        private const byte _mask_RecoverMSP430App = 0x01;

        #region Properties

        public override byte[] CommandPacket
        {
            get
            {
                return base.CommandPacket;
            }
        }

        private byte _errorCode = 0x00;
        public byte ErrorCode { get { return _errorCode; } }

        private UInt32 _extendedErrorCode = 0x00;
        public UInt32 ExtendedErrorCode { get { return _extendedErrorCode; } }

        /// <summary>
        /// True indicates that a power cycle is requested before normal communications can resume, false for no action or now issues with recovery.
        /// </summary>
        private bool _requestPowerCycle = false;
        public bool RequestPowerCycle { get { return _requestPowerCycle; } }

        /// <summary>
        /// True indicates that the NIOS application is corrupt and needs to be re-written to the device.
        /// </summary>
        private bool _recoverNIOSApp = false;
        public bool RecoverNIOSApp { get { return _recoverNIOSApp; } }

        /// <summary>
        /// True indicates that the MSP430 application is corrupt and needs to be re-written to the device.
        /// </summary>
        private bool _recoverMSP430App = false;
        public bool RecoverMSP430App { get { return _recoverMSP430App; } }
        #endregion

        #region Constructors

        /// <summary>
        /// Get the recovery state of the device.
        /// </summary>
        public Cmd_GetRecoveryState( bool encrypted )
            : base( encrypted, (byte)CommandNumbers.GetRecoveryState )
        {
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Load the response's parameters.
        /// </summary>
        /// <param name="response">Response packet to parse.</param>
        /// <returns>Always returns true.</returns>
        protected override bool LoadDataFromResponse( byte[] response )
        {
            _errorCode = response[ _loc_ErrorCode ];
            _extendedErrorCode = response.ToUInt32( _loc_ExtendedErrorCode );
            _requestPowerCycle = ( ( response[ _loc_RecoveryAreas ] & _mask_RequestPowerCycle ) != 0 );
            _recoverNIOSApp = ( ( response[ _loc_RecoveryAreas ] & _mask_RecoverNIOSApp ) != 0 );
            _recoverMSP430App = ( ( response[ _loc_RecoveryAreas ] & _mask_RecoverMSP430App ) != 0 );

            return true;
        }
        #endregion
    }
}
